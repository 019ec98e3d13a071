/*
 * Creates or replaces an annotation on a calendar item through a POST to the upsert path. The
 * caller's dictionary is the full JSON body.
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
    public class WebServiceApiCalendarSetAnnotation : WebServiceApiBase
    {
        public WebServiceApiCalendarSetAnnotation(string token, Dictionary<string,object> dic) : base(token)
        {
            _requestType     = RequestType.POST;
            URL             += "/calendar/annotations/upsert";
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
