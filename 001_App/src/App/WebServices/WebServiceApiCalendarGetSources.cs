/*
 * Lists calendar sources with an authenticated GET. Update, delete, sync and archive requests
 * extend this same path with an id.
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
    public class WebServiceApiCalendarGetSources : WebServiceApiBase
    {
        public WebServiceApiCalendarGetSources(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL         += "/calendar/sources";
        }
    }
}
