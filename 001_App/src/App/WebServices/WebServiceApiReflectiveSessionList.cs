/*
 * Pages through reflective sessions with a GET, optionally filtered by status.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReflectiveSessionList : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSessionList(string token, string status = null, int limit = 20, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/sessions?limit={0}&offset={1}", limit, offset);
            // The status is appended after the paging parameters without URL escaping; status "a"
            // gives /sessions?limit=20&offset=0&status=a.
            if (!string.IsNullOrEmpty(status))
            {
                URL += "&status=" + status;
            }
        }
    }
}
