/*
 * Patches one calendar source, sending only the fields the caller supplies.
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
    public class WebServiceApiCalendarUpdateSource : WebServiceApiBase
    {
        /// <summary>
        /// Short form for toggling or recolouring a source: display name and url are left out of
        /// the body.
        /// </summary>
        public WebServiceApiCalendarUpdateSource(string token, string id, bool? enabled, string colorHex)
            : this(token, id, enabled, colorHex, null, null) { }

        public WebServiceApiCalendarUpdateSource(string token, string id, bool? enabled, string colorHex,
                                                 string displayName, string url) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL = URL + "/calendar/sources/" + id;
            var dic = new Dictionary<string,object>();
            // A null enabled leaves the key out, while true and false are both sent. Example:
            // enabled false with a null colour gives {"enabled":false}.
            if (enabled.HasValue) dic["enabled"] = enabled.Value;
            // colorHex is checked only for null, so an empty string is still sent under color.
            // Display name and url, by contrast, are dropped when empty.
            if (colorHex != null) dic["color"]   = colorHex;
            if (!string.IsNullOrEmpty(displayName)) dic["display_name"] = displayName;
            if (!string.IsNullOrEmpty(url))         dic["url"]          = url;
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
