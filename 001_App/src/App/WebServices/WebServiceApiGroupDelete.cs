/*
 * Deletes a group by id with a DELETE on the groups path plus the id; 12 gives /groups/12.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupDelete : WebServiceApiGroupsBase
    {
        public WebServiceApiGroupDelete(string token, int groupId) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += string.Format("/{0}", groupId);
        }
    }
}
