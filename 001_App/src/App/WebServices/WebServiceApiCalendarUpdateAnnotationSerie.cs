/*
 * Updates the annotation of a series by id with a PATCH, serializing the caller's dictionary as
 * the body.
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
    public class WebServiceApiCalendarUpdateAnnotationSerie : WebServiceApiBase
    {
        public WebServiceApiCalendarUpdateAnnotationSerie(string token, string id, Dictionary<string,object> dic) : base(token)
        {
            _requestType     = RequestType.PATCH;
            // The path sits under series, not under events, and takes the series id.
            URL              = URL + "/calendar/series/" + id + "/annotation";
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
