using UnityEngine.Networking;

namespace App.WebServices
{
    // Standalone: help topics are public, so the WebService token is null
    public class WebServiceApiHelpTopic : WebServiceApiBase
    {
        /// <summary>
        /// The topic is URL-escaped because it is a free-form path segment.
        /// </summary>
        public WebServiceApiHelpTopic(string topic) : base(null)
        {
            _requestType = RequestType.GET;
            _timeoutSeconds = 10;
            URL += "/help/topics/" + UnityWebRequest.EscapeURL(topic);
        }
    }

    // Standalone: help topic articles are public, so the WebService token is null
    public class WebServiceApiHelpTopicArticles : WebServiceApiBase
    {
        /// <summary>
        /// Same escaping and ten-second timeout as the topic request.
        /// </summary>
        public WebServiceApiHelpTopicArticles(string topic) : base(null)
        {
            _requestType = RequestType.GET;
            _timeoutSeconds = 10;
            URL += "/help/topics/" + UnityWebRequest.EscapeURL(topic) + "/articles";
        }
    }
}
