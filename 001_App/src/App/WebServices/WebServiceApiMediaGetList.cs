/*
 * Issues a GET on the bare /media path to list media.
 */
namespace App.WebServices
{
    public class WebServiceApiMediaGetList : WebServiceApiMediaBase
    {
        public WebServiceApiMediaGetList(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
