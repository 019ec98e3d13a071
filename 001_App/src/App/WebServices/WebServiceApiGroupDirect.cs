using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    /// <summary>
    /// Get-or-create the canonical 'direct' group between the caller and
    /// a friend. Returns the group payload plus a `created` flag.
    /// </summary>
    public class WebServiceApiGroupDirect : WebServiceApiGroupsBase
    {
        /// <summary>
        /// The group and created keys name fields of the response, not of the request.
        /// </summary>
        public const string KEY_FRIEND_ID = "friend_id";
        public const string KEY_GROUP = "group";
        public const string KEY_CREATED = "created";

        public WebServiceApiGroupDirect(string token, int friendId) : base(token)
        {
            URL += "/direct";
            _requestType = RequestType.POST;
            _requestPostData = JSON.Serialize(new Dictionary<string, object>
            {
                { KEY_FRIEND_ID, friendId }
            }, false);
        }
    }
}
