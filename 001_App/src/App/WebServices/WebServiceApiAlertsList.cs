/*
 * Fetches the current user's alerts with a GET on the alerts path under /me, adding no query
 * parameters or body.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertsList : WebServiceApiBase
    {
        public WebServiceApiAlertsList(string token) : base(token)
        {
            URL += "/me/alerts";
            _requestType = RequestType.GET;
        }
    }
}
