/*
 * Lists the current user's alert recipients with a GET on the path set by the recipients base
 * class.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertRecipientsList : WebServiceApiAlertRecipientsBase
    {
        public WebServiceApiAlertRecipientsList(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
