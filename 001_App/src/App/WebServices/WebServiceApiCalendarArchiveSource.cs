/*
 * Archives one calendar source with a bodiless POST to its archive sub-path. The id is inserted
 * into the path as given.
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
    public class WebServiceApiCalendarArchiveSource : WebServiceApiBase
    {
        public WebServiceApiCalendarArchiveSource(string token, string id) : base(token)
        {
            _requestType = RequestType.POST;
            URL         += "/calendar/sources/" + id + "/archive";
        }
    }
}
