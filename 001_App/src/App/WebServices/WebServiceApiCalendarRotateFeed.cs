/*
 * Asks for a new calendar feed with a POST and reads the new url and webcal_url from the result.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using ExternalTools.LangManager;
using UnityEngine;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiCalendarRotateFeed : WebServiceApiBase
    {
        public WebServiceApiCalendarRotateFeed(string token) : base(token)
        {
            _requestType     = RequestType.POST;
            URL             += "/calendar/feed/rotate";
            // An empty dictionary is serialized, so the POST carries an empty JSON object instead
            // of no body.
            _requestPostData = JSON.Serialize(new Dictionary<string, object>(), false);
        }

        public string GetUrl()       { return DicTools.GetValueString(GetResultAsDic(), "url"); }
        public string GetWebcalUrl() { return DicTools.GetValueString(GetResultAsDic(), "webcal_url"); }
    }
}
