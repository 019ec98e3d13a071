namespace App.WebServices
{
    // Reusable base: all push endpoints share the same URL prefix
    public class WebServiceApiPushBase : WebServiceApiBase
    {
        /// <summary>
        /// Every push route is scoped to the current user's device.
        /// </summary>
        public WebServiceApiPushBase(string token) : base(token)
        {
            URL += "/push/devices/me";
        }
    }
}
