/*
 * Creates a reflective session with a POST to /reflective/sessions. The body holds either a named
 * period with an optional anchor day, or an explicit start and end date. Both overloads allow 90
 * seconds and format dates as yyyy-MM-dd.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // POST /reflective/sessions — { period } plus optional reference date, or a custom range
    public class WebServiceApiReflectiveSessionCreate : WebServiceApiReflectiveBase
    {
        public const string KEY_PERIOD = "period";
        public const string KEY_ANCHOR = "anchor";
        public const string KEY_PERIOD_START = "period_start";
        public const string KEY_PERIOD_END = "period_end";

        public WebServiceApiReflectiveSessionCreate(string token, string period, DateTime? anchor = null) : base(token)
        {
            _requestType = RequestType.POST;
            // Session creation can take longer than a regular request
            _timeoutSeconds = 90;
            URL += "/sessions";
            var payload = new Dictionary<string, object> { { KEY_PERIOD, period } };
            // Only the date part of the anchor is sent, so the time of day is dropped; the
            // invariant culture keeps the yyyy-MM-dd form whatever the device locale.
            if (anchor.HasValue)
                payload[KEY_ANCHOR] = anchor.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            _requestPostData = JSON.Serialize(payload);
        }

        public WebServiceApiReflectiveSessionCreate(string token, DateTime periodStart, DateTime periodEnd) : base(token)
        {
            _requestType = RequestType.POST;
            _timeoutSeconds = 90; // see the other overload above
            URL += "/sessions";
            // This body has no period key, only the two dates, and the time and kind of each
            // DateTime are dropped by the date-only format.
            _requestPostData = JSON.Serialize(new Dictionary<string, object>
            {
                { KEY_PERIOD_START, periodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                { KEY_PERIOD_END, periodEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
            });
        }
    }
}
