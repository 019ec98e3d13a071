/*
 * Renames one ambiance asset with a PATCH whose JSON body carries only the title.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // PATCH /api/ambiance-assets/{id} -- renomme un asset.
    public class WebServiceApiAmbianceAssetPatch : WebServiceApiAmbianceAssetBase
    {
        public WebServiceApiAmbianceAssetPatch(string token, string id, string newTitle) : base(token)
        {
            _requestType      = RequestType.PATCH;
            URL               = URL + "/" + id;
            var dic           = new Dictionary<string, object>();
            // There is no emptiness check, so the title goes into the body whatever its value.
            dic["title"]      = newTitle;
            _requestPostData  = JSON.Serialize(dic, false);
        }
    }
}
