/*
 * Posts to /push/devices/me/disable with a JSON body that holds only the identifiers given.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiPushDisable : WebServiceApiPushBase
    {
        public WebServiceApiPushDisable(string token, string fcmToken = null, string deviceId = null) : base(token)
        {
            _requestType = RequestType.POST;
            URL += "/disable";

            Dictionary<string, object> contents = new Dictionary<string, object>();
            // Each identifier is included only when non-empty, so with neither argument the body
            // is {}.
            if (!string.IsNullOrEmpty(fcmToken)) contents["fcm_token"] = fcmToken;
            if (!string.IsNullOrEmpty(deviceId)) contents["device_id"] = deviceId;

            _requestPostData = JSON.Serialize(contents);
        }
    }
}
