/*
 * Records the user's SMS consent with a PUT whose body is a single enabled flag. Both true and
 * false are sent explicitly.
 */
using System.Collections.Generic;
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
    public class WebServiceApiUserPutSmsConsent : WebServiceApiBase
    {
        public WebServiceApiUserPutSmsConsent(string token, bool enabled) : base(token)
        {
            _requestType        = RequestType.PUT;
            URL                += "/me/sms-consent";
            _requestPostData    = JSON.Serialize(new Dictionary<string, object>() { { "enabled", enabled } }, false);
        }
    }
}
