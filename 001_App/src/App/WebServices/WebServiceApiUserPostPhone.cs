/*
 * Submits the user's phone number, in E.164 form, with a POST. It then reads the sent flag and the
 * masked destination from the result.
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
    public class WebServiceApiUserPostPhone : WebServiceApiBase
    {
        public const string KEY_SENT      = "sent";
        public const string KEY_TO_MASKED = "to_masked";

        public WebServiceApiUserPostPhone(string token, string phoneE164) : base(token)
        {
            _requestType        = RequestType.POST;
            URL                += "/me/phone";
            _requestPostData    = JSON.Serialize(new Dictionary<string, object>() { { "phone", phoneE164 } }, false);
        }

        /// <summary>
        /// GetSent passes false as its fallback, so a missing result or a missing key reads the
        /// same as false.
        /// </summary>
        public bool GetSent()      { return DicTools.GetValueBool(GetResultAsDic(), KEY_SENT, false); }
        public string GetToMasked(){ return DicTools.GetValueString(GetResultAsDic(), KEY_TO_MASKED); }
    }
}
