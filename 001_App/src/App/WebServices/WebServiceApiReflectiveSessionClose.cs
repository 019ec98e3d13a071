/*
 * Closes one reflective session by posting an empty-string body to
 * /reflective/sessions/{id}/close.
 */
namespace App.WebServices
{
    public class WebServiceApiReflectiveSessionClose : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSessionClose(string token, int sessionId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/sessions/{0}/close", sessionId);
            _requestPostData = "";
        }
    }
}
