/*
 * Adds nothing to the base, so it issues the GET on /energy/settings.
 */
namespace App.WebServices
{
    public class WebServiceApiEnergySettingsGet : WebServiceApiEnergySettingsBase
    {
        public WebServiceApiEnergySettingsGet(string token) : base(token)
        {
        }
    }
}
