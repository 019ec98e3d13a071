/*
 * Builds an anonymous GET that looks up an activation token by passing it in the query string.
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
    public class WebServiceApiActivateGet : WebServiceApiBase
    {
        public WebServiceApiActivateGet(string token) : base(null)
        {
            _requestType      = RequestType.GET;
            _skipRefreshOn401 = true;
            // Escaping keeps characters such as '&' or '+' in the token from breaking or changing
            // the query string.
            string escaped    = UnityWebRequest.EscapeURL(token);
            URL              += "/activate?token=" + escaped;
        }
    }
}
