/*
 * Makes every request under /energy/settings a GET by default; a subclass that writes data changes
 * the method after this constructor has run.
 */
namespace App.WebServices
{
    public class WebServiceApiEnergySettingsBase : WebServiceApiBase
    {
        public WebServiceApiEnergySettingsBase(string token) : base(token)
        {
            _requestType = RequestType.GET;
            URL += "/energy/settings";
        }
    }
}
