/*
 * Requests a new relationship with another user by POSTing the target user id and a relationship
 * type to the relationships path.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipCreate : WebServiceApiRelationshipsBase
    {
        public const string KEY_TO_USER_ID = "to_user_id";
        public const string KEY_TYPE = "type";

        /// <summary>
        /// When type is omitted, the literal default string is sent. A type given by the caller is
        /// passed through unchanged.
        /// </summary>
        public WebServiceApiRelationshipCreate(string token, int toUserId, string type = "ami") : base(token)
        {
            _requestType = RequestType.POST;
            var bodyDict = new Dictionary<string, object>
            {
                { KEY_TO_USER_ID, toUserId },
                { KEY_TYPE, type }
            };
            _requestPostData = JSON.Serialize(bodyDict, false);
        }
    }
}
