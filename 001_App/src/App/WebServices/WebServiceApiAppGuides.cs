/*
 * Fetches app guides anonymously with a 10-second timeout. Passing true adds drafts=1 to the query
 * to request draft guides.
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
    public class WebServiceApiAppGuides : WebServiceApiBase
    {
        public WebServiceApiAppGuides(bool drafts) : base(null)
        {
            _requestType    = RequestType.GET;
            _timeoutSeconds = 10;
            URL            += drafts ? "/app-guides?drafts=1" : "/app-guides";
        }
    }
}
