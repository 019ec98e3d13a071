/*
 * Creates a contact category with a POST. The name is always sent, while color and the badge flag
 * are optional.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiContactCategoryCreate : WebServiceApiContactCategoriesBase
    {
        public WebServiceApiContactCategoryCreate(string token, string name, string color = null, bool? showBadge = null) : base(token)
        {
            _requestType = RequestType.POST;
            var body = new Dictionary<string, object>
            {
                { "name", name }
            };
            // A null color or a null showBadge leaves its key out. A showBadge of false is still
            // sent, since only HasValue is tested.
            if (color != null) body["color"] = color;
            if (showBadge.HasValue) body["show_badge"] = showBadge.Value;
            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
