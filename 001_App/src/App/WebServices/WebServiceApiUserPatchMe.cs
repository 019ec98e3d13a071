/*
 * Sets the user's establishment and campuses with a PATCH on /me.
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
    public class WebServiceApiUserPatchMe : WebServiceApiBase
    {
        public WebServiceApiUserPatchMe(string token, int? establishmentId, List<int> campusIds) : base(token)
        {
            URL += "/me";
            _requestType = RequestType.PATCH;
            var dic = new Dictionary<string, object>();
            // Both keys are always sent. A missing establishment becomes an explicit null and a
            // null campus list becomes an empty list, so (null, null) gives establishment_id null
            // and campus_ids [].
            dic["establishment_id"] = establishmentId.HasValue ? (object)establishmentId.Value : null;
            dic["campus_ids"]       = campusIds ?? new List<int>();
            _requestPostData = JSON.Serialize(dic, false);
        }
    }
}
