/*
 * Updates tags on several calendar events at once through a POST to the bulk patch path, carrying
 * the caller's dictionary as JSON.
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
    public class WebServiceApiCalendarEventsUpdateTags : WebServiceApiBase
    {
        public WebServiceApiCalendarEventsUpdateTags(string token, Dictionary<string,object> dic) : base(token)
        {
            // This bulk endpoint uses POST, not PATCH, even though its path ends in patch.
            _requestType     = RequestType.POST;
            URL             += "/calendar/events/tags/bulk/patch";
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
