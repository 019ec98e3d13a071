/*
 * Partially updates a group with a PATCH to /groups/{id}, including only the name and metadata
 * that were supplied.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupPatch : WebServiceApiGroupsBase
    {
        public const string KEY_NAME = "name";
        public const string KEY_METADATA = "metadata";

        public WebServiceApiGroupPatch(string token, int groupId, string name = null,
            Dictionary<string, object> metadata = null) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += string.Format("/{0}", groupId);
            var bodyDict = new Dictionary<string, object>();
            // An empty name is treated like null and left out, so this request cannot send a blank
            // name. Metadata is left out only when it is null.
            if (!string.IsNullOrEmpty(name)) bodyDict[KEY_NAME] = name;
            if (metadata != null) bodyDict[KEY_METADATA] = metadata;
            _requestPostData = JSON.Serialize(bodyDict, false);
        }
    }
}
