/*
 * Patches one calendar event by id. The caller's dictionary is serialized as the JSON body, so it
 * decides which fields are sent.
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
    public class WebServiceApiCalendarUpdateEvent : WebServiceApiBase
    {
        public WebServiceApiCalendarUpdateEvent(string token, string id, Dictionary<string,object> dic) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL = URL + "/calendar/events/" + id;
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
