/*
 * Performs a plain GET on whatever absolute URL is given. It derives from WebServiceBase and
 * overwrites URL entirely, so no API prefix is involved.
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
    public class WebServiceCalendarGoogle : WebServiceBase
    {
        public WebServiceCalendarGoogle(string url)
        {
            _requestType = RequestType.GET;
            URL          = url;
        }
    }
}
