/*
 * Builds an anonymous POST that activates an account from an activation token, sending the
 * password and any non-empty name or pseudo fields as a JSON body.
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
    public class WebServiceApiActivate : WebServiceApiBase
    {
        /// <summary>
        /// The base token is null; the activation token travels in the body instead.
        /// </summary>
        public WebServiceApiActivate(string token, string password, string firstname, string lastname, string pseudo) : base(null)
        {
            _requestType         = RequestType.POST;
            _skipRefreshOn401    = true;
            URL                 += "/activate";
            var dic              = new Dictionary<string, object>();
            dic["token"]         = token;
            dic["password"]      = password;
            // Null or empty optional fields are left out of the JSON entirely rather than sent as
            // empty strings.
            if (!string.IsNullOrEmpty(firstname)) dic["firstname"] = firstname;
            if (!string.IsNullOrEmpty(lastname))  dic["lastname"]  = lastname;
            if (!string.IsNullOrEmpty(pseudo))    dic["pseudo"]    = pseudo;
            _requestPostData     = JSON.Serialize(dic, false);
        }
    }
}
