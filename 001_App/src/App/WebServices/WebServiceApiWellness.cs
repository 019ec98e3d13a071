/*
 * Defines three GET requests under the wellness base URL; each one appends its own path and query
 * to the URL the base constructor set up with the token.
 */
using System;

namespace App.WebServices {

    /// <summary>
    /// GET /api/wellness/display-prefs
    /// </summary>
    public class WebServiceApiWellnessDisplayPrefs : WebServiceApiWellnessBase {
        public WebServiceApiWellnessDisplayPrefs(string token) : base(token) {
            _requestType = RequestType.GET;
            URL += "/display-prefs";
        }
    }

    /// <summary>
    /// GET /api/wellness/indicator/{name}?period=X&anchor=YYYY-MM-DD
    /// </summary>
    public class WebServiceApiWellnessIndicator : WebServiceApiWellnessBase {
        public WebServiceApiWellnessIndicator(string token, string name, string period, DateTime anchor) : base(token) {
            _requestType = RequestType.GET;
            // The anchor keeps only its date, in yyyy-MM-dd form; name and period are inserted
            // exactly as given.
            URL += string.Format("/indicator/{0}?period={1}&anchor={2:yyyy-MM-dd}", name, period, anchor);
        }
    }

    /// <summary>
    /// GET /api/wellness/summary?date=YYYY-MM-DD&period=X&activity_grouping=Y
    /// </summary>
    public class WebServiceApiWellnessSummary : WebServiceApiWellnessBase {
        public const string GROUPING_TAG      = "tag";
        public const string GROUPING_CATEGORY = "category";

        public WebServiceApiWellnessSummary(string token, DateTime date, string period, string activityGrouping = GROUPING_TAG) : base(token) {
            _requestType = RequestType.GET;
            URL += string.Format("/summary?date={0:yyyy-MM-dd}&period={1}", date, period);
            // Passing null or an empty string leaves out activity_grouping entirely; the default
            // sends tag, and GROUPING_CATEGORY is the other value defined here.
            if (!string.IsNullOrEmpty(activityGrouping))
                URL += "&activity_grouping=" + activityGrouping;
        }
    }
}
