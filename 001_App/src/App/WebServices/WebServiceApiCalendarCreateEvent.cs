/*
 * Creates a calendar event with a POST. The caller builds the whole event dictionary, which is
 * serialized unchanged as the JSON body with no validation here.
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
    public class WebServiceApiCalendarCreateEvent : WebServiceApiBase
    {
        public WebServiceApiCalendarCreateEvent(string token, Dictionary<string,object> dic) : base(token)
        {
            _requestType     = RequestType.POST;
            URL             += "/calendar/events";
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
