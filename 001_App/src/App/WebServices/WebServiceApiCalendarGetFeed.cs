/*
 * Fetches the user's calendar feed details with a GET. After the request completes, the getters
 * read the url, webcal_url and token fields from the JSON result.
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
    public class WebServiceApiCalendarGetFeed : WebServiceApiBase
    {
        /// <summary>
        /// Keys in the response dictionary, read by the getters below.
        /// </summary>
        public const string KEY_TOKEN      = "token";
        public const string KEY_URL        = "url";
        public const string KEY_WEBCAL_URL = "webcal_url";

        public WebServiceApiCalendarGetFeed(string token) : base(token)
        {
            _requestType     = RequestType.GET;
            URL             += "/calendar/feed";
        }

        /// <summary>
        /// Each getter reads the result dictionary again on every call, so call them only after the
        /// request has produced a result.
        /// </summary>
        public string GetUrl()       { return DicTools.GetValueString(GetResultAsDic(), KEY_URL); }
        public string GetWebcalUrl() { return DicTools.GetValueString(GetResultAsDic(), KEY_WEBCAL_URL); }
        public string GetToken()     { return DicTools.GetValueString(GetResultAsDic(), KEY_TOKEN); }
    }
}
