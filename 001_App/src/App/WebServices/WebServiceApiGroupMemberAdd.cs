/*
 * Adds a user to a group with a POST to that group's members path. The body sends the user id and
 * a role.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupMemberAdd : WebServiceApiGroupsBase
    {
        public const string KEY_USER_ID = "user_id";
        public const string KEY_ROLE = "role";

        /// <summary>
        /// The role defaults to the literal "member" and is sent as given. Even a null role is put
        /// in the body under the role key.
        /// </summary>
        public WebServiceApiGroupMemberAdd(string token, int groupId, int userId, string role = "member") : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/{0}/members", groupId);
            var bodyDict = new Dictionary<string, object>
            {
                { KEY_USER_ID, userId },
                { KEY_ROLE, role }
            };
            _requestPostData = JSON.Serialize(bodyDict, false);
        }
    }
}
