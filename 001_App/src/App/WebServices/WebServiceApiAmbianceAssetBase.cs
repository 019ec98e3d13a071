/*
 * Shared root for ambiance-asset requests: the API prefix plus the ambiance-assets segment.
 */
namespace App.WebServices
{
    public class WebServiceApiAmbianceAssetBase : WebServiceApiBase
    {
        public WebServiceApiAmbianceAssetBase(string token) : base(token)
        {
            URL += "/ambiance-assets";
        }
    }
}
