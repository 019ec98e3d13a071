/*
 * Adds a reminder to one event by POSTing its offset in minutes and a scope, which defaults to
 * 'single'.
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
    public class WebServiceApiCalendarCreateReminder : WebServiceApiBase
    {
        public WebServiceApiCalendarCreateReminder(string token, string eventId, int offsetMinutes, string scope = "single") : base(token)
        {
            _requestType = RequestType.POST;
            URL += "/calendar/events/" + eventId + "/reminders";
            // Both keys are always sent. The offset is not checked, so zero or negative values go
            // out as they are.
            var dic = new Dictionary<string, object> { { "offset_minutes", offsetMinutes }, { "scope", scope } };
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
