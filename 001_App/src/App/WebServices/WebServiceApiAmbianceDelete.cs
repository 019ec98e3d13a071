/*
 * Sends a DELETE for the ambiance whose id is appended to the path.
 */
namespace App.WebServices
{
    public class WebServiceApiAmbianceDelete : WebServiceApiAmbianceBase
    {
        public WebServiceApiAmbianceDelete(string token, string id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL = URL + "/" + id;
        }
    }
}
