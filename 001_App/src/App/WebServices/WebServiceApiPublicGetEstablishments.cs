/*
 * Lists establishments from the public endpoint without a token. It derives from WebServiceBase
 * directly, so it writes the /api prefix itself. KEY_ITEMS names the result array.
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
    public class WebServiceApiPublicGetEstablishments : WebServiceBase
    {
        public const string KEY_ITEMS = "items";

        public WebServiceApiPublicGetEstablishments()
        {
            URL += "/api/public/establishments";
            _requestType = RequestType.GET;
        }
    }
}
