/*
 * Deletes one calendar event, adding a scope query parameter only when a scope is given.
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
    public class WebServiceApiCalendarDeleteEvent : WebServiceApiBase
    {
        public WebServiceApiCalendarDeleteEvent(string token, string id, string scope = null) : base(token)
        {
            _requestType = RequestType.DELETE;
            // The scope is appended without escaping. A null or empty scope yields the plain event
            // path.
            if (!string.IsNullOrEmpty(scope))
                URL = URL + "/calendar/events/" + id + "?scope=" + scope;
            else
                URL = URL + "/calendar/events/" + id;
        }
    }
}
