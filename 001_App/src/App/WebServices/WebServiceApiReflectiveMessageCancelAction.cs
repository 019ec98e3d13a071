/*
 * Posts an empty-string body to the cancel-action path of one message in one session; for example,
 * /reflective/sessions/4/messages/9/cancel-action.
 */
namespace App.WebServices
{
    public class WebServiceApiReflectiveMessageCancelAction : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveMessageCancelAction(string token, int sessionId, int messageId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/sessions/{0}/messages/{1}/cancel-action", sessionId, messageId);
            _requestPostData = "";
        }
    }
}
