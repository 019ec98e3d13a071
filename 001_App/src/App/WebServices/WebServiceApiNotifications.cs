/*
 * Covers the notification requests: marking one or all as read, listing, getting a websocket
 * ticket, and reading or patching preferences. The PATCH calls that carry no data send the literal
 * {}. The preferences patch nests JSON only for maps that are non-null and non-empty.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // PATCH /notifications/{id}/read — "mark as handled".
    public class WebServiceApiNotificationRead : WebServiceApiBase
    {
        public WebServiceApiNotificationRead(string token, int notificationId) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += string.Format("/notifications/{0}/read", notificationId);
            // The body is an empty JSON object rather than nothing.
            _requestPostData = "{}";
        }
    }

    // GET /notifications — the current user's notifications.
    public class WebServiceApiNotificationsList : WebServiceApiBase
    {
        public WebServiceApiNotificationsList(string token, bool unreadOnly = false, int limit = 50, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            // The flag is written out by hand in lowercase because formatting a bool directly
            // gives True or False; with the defaults and unreadOnly set, the query is
            // unread_only=true&limit=50&offset=0.
            string ro = unreadOnly ? "true" : "false";
            URL += string.Format("/notifications?unread_only={0}&limit={1}&offset={2}", ro, limit, offset);
        }
    }

    // PATCH /notifications/mark-all-read — bulk "mark all as read".
    public class WebServiceApiNotificationsReadAll : WebServiceApiBase
    {
        public WebServiceApiNotificationsReadAll(string token) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += "/notifications/mark-all-read";
            _requestPostData = "{}";
        }
    }

    // POST /ws/ticket — request a websocket connection ticket.
    public class WebServiceApiWSTicket : WebServiceApiBase
    {
        public const string KEY_TICKET = "ticket";

        public WebServiceApiWSTicket(string token) : base(token)
        {
            _requestType = RequestType.POST;
            URL += "/ws/ticket";
            _requestPostData = "{}";
            _timeoutSeconds = 10;
        }
    }

    // GET /notification-preferences — opt-in state.
    public class WebServiceApiNotificationPreferencesGet : WebServiceApiBase
    {
        public WebServiceApiNotificationPreferencesGet(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/notification-preferences";
        }
    }

    // PATCH /notification-preferences — opt in/out. `prefs` maps a preference key to its on/off state;
    // `times` maps a time setting key to its integer value.
    public class WebServiceApiNotificationPreferencesPatch : WebServiceApiBase
    {
        public WebServiceApiNotificationPreferencesPatch(
            string token,
            Dictionary<string, bool> prefs,
            Dictionary<string, int> times = null) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += "/notification-preferences";

            // Starts empty, so when both maps are null or empty the body is {}, with neither the
            // preferences key nor the times key.
            var contents = new Dictionary<string, object>();

            if (prefs != null && prefs.Count > 0)
            {
                // The bool values are copied into an object-valued dictionary for the serializer;
                // for example, { x: true } becomes {"preferences":{"x":true}}.
                var prefsDic = new Dictionary<string, object>();
                foreach (var kvp in prefs)
                    prefsDic[kvp.Key] = kvp.Value;
                contents["preferences"] = prefsDic;
            }

            if (times != null && times.Count > 0)
            {
                // Times are nested the same way; for example, a key mapped to 8 yields
                // "times":{"key":8}.
                var timesDic = new Dictionary<string, object>();
                foreach (var kvp in times)
                    timesDic[kvp.Key] = kvp.Value;
                contents["times"] = timesDic;
            }

            _requestPostData = JSON.Serialize(contents);
        }
    }
}
