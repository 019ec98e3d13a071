/*
 * Sends a verification code for the user's phone with a POST. It then exposes the verified flag
 * and the masked phone number from the result.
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
    public class WebServiceApiUserVerifyPhone : WebServiceApiBase
    {
        public const string KEY_VERIFIED     = "verified";
        public const string KEY_PHONE_MASKED = "phone_masked";

        public WebServiceApiUserVerifyPhone(string token, string code) : base(token)
        {
            _requestType        = RequestType.POST;
            URL                += "/me/phone/verify";
            _requestPostData    = JSON.Serialize(new Dictionary<string, object>() { { "code", code } }, false);
        }

        /// <summary>
        /// GetVerified uses false as its fallback, so a missing result or a missing key reads as
        /// not verified.
        /// </summary>
        public bool GetVerified()     { return DicTools.GetValueBool(GetResultAsDic(), KEY_VERIFIED, false); }
        public string GetPhoneMasked(){ return DicTools.GetValueString(GetResultAsDic(), KEY_PHONE_MASKED); }
    }
}
