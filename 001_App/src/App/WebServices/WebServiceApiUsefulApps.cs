/*
 * Fetches useful apps for one platform without a token, with a 10-second timeout. The platform
 * name is URL-escaped into the query string.
 */
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace App.WebServices
{
    public class WebServiceApiUsefulApps : WebServiceApiBase
    {
        public WebServiceApiUsefulApps(string platform) : base(null)
        {
            _requestType     = RequestType.GET;
            _timeoutSeconds  = 10;
            URL             += "/useful-apps?platform=" + UnityWebRequest.EscapeURL(platform);
        }
    }
}
