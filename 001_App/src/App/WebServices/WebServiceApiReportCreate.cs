/*
 * Files a report with a POST to /reports. The body carries the reason and either a message id or a
 * user id, never both.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReportCreate : WebServiceApiBase
    {
        public WebServiceApiReportCreate(string token, int messageId, int userId, string reason) : base(token)
        {
            _requestType = RequestType.POST;
            URL += "/reports";
            var body = new Dictionary<string, object>
            {
                { "reason", reason }
            };
            // Any positive messageId is used and userId is ignored. A messageId of 0 or less sends
            // user_id instead, even when userId is 0 too.
            if (messageId > 0)
            {
                body["message_id"] = messageId;
            }
            else
            {
                body["user_id"] = userId;
            }
            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
