/*
 * Fetches calendar events in a date range with a GET.
 */
using System;
using System.Globalization;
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
    public class WebServiceApiCalendarGetEvents : WebServiceApiBase
    {
        public WebServiceApiCalendarGetEvents(string token, DateTime from, DateTime to) : base(token)
        {
            _requestType = RequestType.GET;
            // Both bounds are formatted as yyyy-MM-dd with the invariant culture. The time of day
            // is dropped, and the local culture cannot change the digits or the calendar.
            URL = URL + "/calendar/events?from=" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&to=" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
