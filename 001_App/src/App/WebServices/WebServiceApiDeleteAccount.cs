/*
 * Deletes the user's account with a bodiless DELETE on the account path. The token passed in
 * selects which account.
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
    public class WebServiceApiDeleteAccount : WebServiceApiBase
    {
        public WebServiceApiDeleteAccount(string token) : base(token)
        {
            _requestType     = RequestType.DELETE;
            URL             += "/account";
        }
    }
}
