/*
 * Triggers a sync of one calendar source with a bodiless POST to its sync sub-path.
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
    public class WebServiceApiCalendarSyncSource : WebServiceApiBase
    {
        public WebServiceApiCalendarSyncSource(string token, string id) : base(token)
        {
            _requestType = RequestType.POST;
            URL         += "/calendar/sources/" + id + "/sync";
        }
    }
}
