/*
 * Creates a group with a POST to the groups path. Name and type are always in the body; the
 * establishment id and metadata are added only when given.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupCreate : WebServiceApiGroupsBase
    {
        public const string KEY_NAME = "name";
        public const string KEY_TYPE = "type";
        public const string KEY_ESTABLISHMENT_ID = "establishment_id";
        public const string KEY_METADATA = "metadata";

        public WebServiceApiGroupCreate(string token, string name, string type, int? establishmentId = null,
            Dictionary<string, object> metadata = null) : base(token)
        {
            _requestType = RequestType.POST;
            var bodyDict = new Dictionary<string, object>
            {
                { KEY_NAME, name },
                { KEY_TYPE, type }
            };
            // An establishmentId of 0 is still sent, because only HasValue is checked. A null
            // metadata dictionary leaves its key out, while an empty one is still included.
            if (establishmentId.HasValue) bodyDict[KEY_ESTABLISHMENT_ID] = establishmentId.Value;
            if (metadata != null) bodyDict[KEY_METADATA] = metadata;
            _requestPostData = JSON.Serialize(bodyDict, false);
        }
    }
}
