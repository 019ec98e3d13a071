/*
 * Deletes one calendar source by id with a bodiless DELETE. Archiving a source is a separate POST
 * request.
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
    public class WebServiceApiCalendarDeleteSource : WebServiceApiBase
    {
        public WebServiceApiCalendarDeleteSource(string token, string id) : base(token)
        {
            _requestType      = RequestType.DELETE;
            URL               = URL + "/calendar/sources/" + id;
        }
    }
}
