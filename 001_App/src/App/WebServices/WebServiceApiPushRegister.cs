/*
 * Registers a device for push by posting its identifiers and settings to /push/devices/me.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiPushRegister : WebServiceApiPushBase
    {
        public WebServiceApiPushRegister(
            string token,
            string appVersion,
            string deviceId,
            string fcmToken,
            string locale,
            string platform,
            string timezone) : base(token)
        {
            // The push base sets no method, so POST is chosen here.
            _requestType = RequestType.POST;

            // All six keys are always written, and each value is passed through unchanged, nulls
            // included.
            Dictionary<string, object> contents = new Dictionary<string, object>
            {
                { "app_version", appVersion },
                { "device_id", deviceId },
                { "fcm_token", fcmToken },
                { "locale", locale },
                { "platform", platform },
                { "timezone", timezone }
            };

            _requestPostData = JSON.Serialize(contents);
        }
    }
}
