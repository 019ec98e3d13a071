/*
 * Shared root for ambiance requests: the API prefix plus the ambiances segment.
 */
namespace App.WebServices
{
    public class WebServiceApiAmbianceBase : WebServiceApiBase
    {
        public WebServiceApiAmbianceBase(string token) : base(token)
        {
            URL += "/ambiances";
        }
    }
}
