/*
 * Removes one user from a group with a DELETE on that member's path; group 4 and user 9 give
 * /groups/4/members/9.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupMemberRemove : WebServiceApiGroupsBase
    {
        public WebServiceApiGroupMemberRemove(string token, int groupId, int userId) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += string.Format("/{0}/members/{1}", groupId, userId);
        }
    }
}
