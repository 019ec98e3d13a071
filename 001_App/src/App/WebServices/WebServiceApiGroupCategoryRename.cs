/*
 * Partially updates a group category with a PATCH to its id path, sending only the fields that
 * were supplied.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupCategoryRename : WebServiceApiGroupCategoriesBase
    {
        public WebServiceApiGroupCategoryRename(string token, int id, string name, string color = null, bool? showBadge = null) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += string.Format("/{0}", id);
            // The body starts empty, so each field is optional: with all three arguments null the
            // dictionary stays empty, and a name alone gives a body with just the name key.
            var body = new Dictionary<string, object>();
            if (name != null) body["name"] = name;
            if (color != null) body["color"] = color;
            if (showBadge.HasValue) body["show_badge"] = showBadge.Value;
            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
