/*
 * Fetches the authenticated user's own record with a GET on /me. The establishment update request
 * sends a PATCH to the same path.
 */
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
    public class WebServiceApiGetMe : WebServiceApiBase
    {
        public WebServiceApiGetMe(string token) : base(token)
        {
            _requestType     = RequestType.GET;
            URL             += "/me";
        }
    }
}
