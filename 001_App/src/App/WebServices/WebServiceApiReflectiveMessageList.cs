/*
 * Lists a session's messages after afterId; the defaults give, for session 5,
 * /reflective/sessions/5/messages?after_id=0&limit=50.
 */
namespace App.WebServices
{
    public class WebServiceApiReflectiveMessageList : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveMessageList(string token, int sessionId, int afterId = 0, int limit = 50) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/sessions/{0}/messages?after_id={1}&limit={2}", sessionId, afterId, limit);
        }
    }
}
