/*
 * Shared root for alert-recipient requests: appends the current user's alert-recipients path and
 * leaves the verb to subclasses.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertRecipientsBase : WebServiceApiBase
    {
        public WebServiceApiAlertRecipientsBase(string token) : base(token)
        {
            URL += "/me/alert-recipients";
        }
    }
}
