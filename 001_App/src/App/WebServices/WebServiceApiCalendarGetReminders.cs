/*
 * Lists the reminders of one event with a GET on the event's reminders sub-path. The event id is
 * inserted as given.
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
    public class WebServiceApiCalendarGetReminders : WebServiceApiBase
    {
        public WebServiceApiCalendarGetReminders(string token, string eventId) : base(token)
        {
            _requestType = RequestType.GET;
            URL = URL + "/calendar/events/" + eventId + "/reminders";
        }
    }
}
