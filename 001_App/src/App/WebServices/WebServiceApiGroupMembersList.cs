/*
 * Lists a group's members with a GET on its members sub-path; group 4 gives /groups/4/members.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupMembersList : WebServiceApiGroupsBase
    {
        public WebServiceApiGroupMembersList(string token, int groupId) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/{0}/members", groupId);
        }
    }
}
