/*
 * Registers an external ICS calendar as a source through a POST carrying its display name and feed
 * URL as JSON.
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
    public class WebServiceApiCalendarAddSourceIcs : WebServiceApiBase
    {
        public WebServiceApiCalendarAddSourceIcs(string token, string name, string url) : base(token)
        {
            _requestType     = RequestType.POST;
            URL             += "/calendar/sources/ics";
            var dic          = new Dictionary<string, object>();
            // The name is sent under the display_name key. Neither value is checked for null or
            // emptiness here.
            dic["display_name"] = name;
            dic["url"] = url;
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
