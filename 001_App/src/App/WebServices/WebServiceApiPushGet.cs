namespace App.WebServices
{
    public class WebServiceApiPushGet : WebServiceApiPushBase
    {
        /// <summary>
        /// Request type is left to the base's default.
        /// </summary>
        public WebServiceApiPushGet(string token) : base(token)
        {
            // GET /push/devices/me — is this device registered?
        }
    }
}
