/*
 * Downloads an iCal planning for one resource id over a date range from a fixed external planning
 * service, without the app's API or a token.
 */
using System;
using System.Globalization;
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
    public class WebServiceCalendarUnivGarsarel : WebServiceBase
    {
        public WebServiceCalendarUnivGarsarel(string userId, DateTime firstDate, DateTime lastDate, int projectId = 0)
        {
            _requestType        = RequestType.GET;
            var first           = firstDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var last            = lastDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // URL is replaced, not appended to. Dates go out as invariant yyyy-MM-dd, projectId
            // defaults to 0, and userId is inserted unescaped.
            URL                 = string.Format("https://adelb.univ-garsarel.fr/jsp/custom/modules/plannings/anonymous_cal.jsp?resources={0}&projectId={1}&calType=ical&firstDate={2}&lastDate={3}",
                                                userId, projectId, first, last);
        }
    }
}
