/*
 * Posts one message to a reflective session at /reflective/sessions/{id}/messages, with a null
 * content sent as an empty string so the content key is always present.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiReflectiveMessagePost : WebServiceApiReflectiveBase
    {
        public const string KEY_CONTENT = "content";

        public WebServiceApiReflectiveMessagePost(string token, int sessionId, string content) : base(token)
        {
            _requestType = RequestType.POST;
            _timeoutSeconds = 180; // LLM call can take a while
            URL += string.Format("/sessions/{0}/messages", sessionId);
            _requestPostData = JSON.Serialize(new Dictionary<string, object> { { KEY_CONTENT, content ?? string.Empty } });
        }
    }
}
