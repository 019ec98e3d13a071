using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    /// <summary>
    /// Asks the server to generate a synthesis for the given session.
    /// </summary>
    public class WebServiceApiReflectiveSynthesisGenerate : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSynthesisGenerate(string token, int sessionId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/sessions/{0}/syntheses/generate", sessionId);
            // An empty JSON object is posted because this request carries no parameters.
            _requestPostData = "{}";
            // Generation can take several seconds
            _timeoutSeconds = 120;
        }
    }
}
