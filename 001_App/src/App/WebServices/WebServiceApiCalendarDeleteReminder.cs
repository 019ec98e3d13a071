/*
 * Deletes one reminder of one event, with an optional scope query parameter.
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
    public class WebServiceApiCalendarDeleteReminder : WebServiceApiBase
    {
        public WebServiceApiCalendarDeleteReminder(string token, string eventId, string reminderId, string scope = null) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL = URL + "/calendar/events/" + eventId + "/reminders/" + reminderId;
            // The scope is URL-escaped, unlike the ids in the path. A null or empty scope adds no
            // query string.
            if (!string.IsNullOrEmpty(scope))
                URL = URL + "?scope=" + UnityWebRequest.EscapeURL(scope);
        }
    }
}
