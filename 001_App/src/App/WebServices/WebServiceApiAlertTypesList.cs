/*
 * Fetches the current user's alert types with a GET; this class sets no request body and no query.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertTypesList : WebServiceApiBase
    {
        public WebServiceApiAlertTypesList(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/me/alert-types";
        }
    }
}
