/*
 * Reads and partially updates the reflective preferences at /reflective/prefs.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    /// <summary>
    /// A plain GET of the current preferences.
    /// </summary>
    public class WebServiceApiReflectivePrefsGet : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectivePrefsGet(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/prefs";
        }
    }

    // PATCH /reflective/prefs — partial update of the reflective preferences
    public class WebServiceApiReflectivePrefsPatch : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectivePrefsPatch(string token, Dictionary<string, object> partial) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += "/prefs";
            // Whatever keys the caller puts in partial are sent as they are; null becomes {},
            // which is a PATCH with no fields.
            _requestPostData = JSON.Serialize(partial ?? new Dictionary<string, object>());
        }
    }
}
