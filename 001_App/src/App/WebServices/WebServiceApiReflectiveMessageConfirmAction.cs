/*
 * Posts an empty-string body to the confirm-action path of one message in one session; for
 * example, /reflective/sessions/4/messages/9/confirm-action.
 */
namespace App.WebServices
{
    public class WebServiceApiReflectiveMessageConfirmAction : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveMessageConfirmAction(string token, int sessionId, int messageId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/sessions/{0}/messages/{1}/confirm-action", sessionId, messageId);
            _requestPostData = "";
        }
    }
}
