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
    public class WebServiceApiCalendarGetEventTodoLists : WebServiceApiBase
    {
        public WebServiceApiCalendarGetEventTodoLists(string token, string eventId) : base(token)
        {
            URL = URL + "/calendar/events/" + eventId + "/todo-lists?include_items=true";
        }
    }
}
