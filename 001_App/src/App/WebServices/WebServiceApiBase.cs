/*
 * Passes the token to WebServiceBase and appends the /api segment to its URL. Subclasses then
 * append their own paths after it.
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
    public class WebServiceApiBase : WebServiceBase
    {
        public WebServiceApiBase(string token) : base(token)
        {
            URL += "/api";
        }
    }
}
