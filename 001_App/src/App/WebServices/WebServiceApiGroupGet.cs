/*
 * Fetches a single group by id with a GET on /groups/{id} under the groups base path.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupGet : WebServiceApiGroupsBase
    {
        public WebServiceApiGroupGet(string token, int groupId) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/{0}", groupId);
        }
    }
}
