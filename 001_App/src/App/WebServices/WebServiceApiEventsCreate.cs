/*
 * Posts one event as JSON with its type, the caller's data nested under data, and a UTC timestamp.
 */
using System;
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // POST /events — append one user event to history
    public class WebServiceApiEventsCreate : WebServiceApiEventsBase
    {
        public WebServiceApiEventsCreate(
            string token,
            string eventType,
            Dictionary<string, object> data) : base(token)
        {
            _requestType = RequestType.POST;
            // The timestamp is taken in the constructor in the round-trip "o" format, so it
            // records when the request object was built, not when it is sent.
            var payload = new Dictionary<string, object>
            {
                { "event_type", eventType },
                { "data", data },
                { "occured_at", DateTime.UtcNow.ToString("o") }
            };
            _requestPostData = JSON.Serialize(payload);
        }
    }
}
