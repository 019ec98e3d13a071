/*
 * Lists the syntheses of one session with a GET on /sessions/{id}/syntheses, with no paging
 * parameters.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReflectiveSynthesisListForSession : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSynthesisListForSession(string token, int sessionId) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/sessions/{0}/syntheses", sessionId);
        }
    }
}
