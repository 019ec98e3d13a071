/*
 * Lists ambiance assets, optionally filtered by kind in the query string, and exposes the 'assets'
 * array from the result.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // GET /api/ambiance-assets?kind={image|sound} -- kind est optionnel.
    public class WebServiceApiAmbianceAssetGetList : WebServiceApiAmbianceAssetBase
    {
        public WebServiceApiAmbianceAssetGetList(string token, string kindFilter = null) : base(token)
        {
            _requestType = RequestType.GET;
            // A null or empty filter leaves the URL with no query string at all.
            if (!string.IsNullOrEmpty(kindFilter))
                URL = URL + "?kind=" + kindFilter;
        }

        public List<object> GetAssets()
        {
            return DicTools.GetValueList(GetResultAsDic(), "assets");
        }
    }
}
