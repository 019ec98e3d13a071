/*
 * Changes one reminder with a PUT that always sends both offset_minutes and scope, with the scope
 * defaulting to 'single'.
 */
using System.Collections.Generic;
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
    public class WebServiceApiCalendarUpdateReminder : WebServiceApiBase
    {
        public WebServiceApiCalendarUpdateReminder(string token, string eventId, string reminderId, int offsetMinutes, string scope = "single") : base(token)
        {
            // This uses PUT, unlike the PATCH used for events and sources, and the body always
            // holds both keys.
            _requestType = RequestType.PUT;
            URL = URL + "/calendar/events/" + eventId + "/reminders/" + reminderId;
            var dic = new Dictionary<string, object> { { "offset_minutes", offsetMinutes }, { "scope", scope } };
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
