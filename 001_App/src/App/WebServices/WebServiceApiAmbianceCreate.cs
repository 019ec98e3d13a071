/*
 * Creates an ambiance with a POST whose JSON body holds the title and any asset ids supplied.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiAmbianceCreate : WebServiceApiAmbianceBase
    {
        public WebServiceApiAmbianceCreate(string token, string title, long? imageAssetId, long? soundAssetId) : base(token)
        {
            _requestType = RequestType.POST;
            var d = new Dictionary<string, object>();
            // A null title becomes an empty string, so the key is always present.
            d["title"] = title ?? string.Empty;
            // Asset ids without a value are left out of the body rather than sent as null.
            if (imageAssetId.HasValue)  d["image_asset_id"] = imageAssetId.Value;
            if (soundAssetId.HasValue)  d["sound_asset_id"] = soundAssetId.Value;
            _requestPostData = JSON.Serialize(d, false);
        }
    }
}
