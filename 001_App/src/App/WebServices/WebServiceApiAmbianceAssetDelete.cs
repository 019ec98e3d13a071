/*
 * Sends a DELETE for one asset. The id is appended to the path unescaped, so callers must pass a
 * URL-safe id.
 */
namespace App.WebServices
{
    // DELETE /api/ambiance-assets/{id}
    public class WebServiceApiAmbianceAssetDelete : WebServiceApiAmbianceAssetBase
    {
        public WebServiceApiAmbianceAssetDelete(string token, string id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL = URL + "/" + id;
        }
    }
}
