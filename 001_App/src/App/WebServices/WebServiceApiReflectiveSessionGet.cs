/*
 * Fetches one reflective session with a GET; for example, id 7 gives /reflective/sessions/7.
 */
namespace App.WebServices
{
    public class WebServiceApiReflectiveSessionGet : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSessionGet(string token, int sessionId) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/sessions/{0}", sessionId);
        }
    }
}
