/*
 * Builds a POST request to the alerts path. Its JSON body carries the alert type and, optionally,
 * the ids of the recipients.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertCreate : WebServiceApiBase
    {
        public const string KEY_TYPE = "type";
        public const string KEY_RECIPIENT_IDS = "recipient_ids";
        public const string KEY_DELIVERED_COUNT = "delivered_count";
        public const string KEY_TOTAL_COUNT = "total_count";

        public WebServiceApiAlertCreate(string token, string type, List<string> recipientIds = null) : base(token)
        {
            URL += "/alerts";
            _requestType = RequestType.POST;

            var body = new Dictionary<string, object>
            {
                { KEY_TYPE, type }
            };

            // A null or empty recipient list leaves the key out, so the body holds only the type.
            // A list with two ids adds recipient_ids with both.
            if (recipientIds != null && recipientIds.Count > 0)
            {
                body[KEY_RECIPIENT_IDS] = recipientIds;
            }

            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
