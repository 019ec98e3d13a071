/*
 * Adds the admin segment after the API prefix, for admin-only endpoints.
 */
namespace App.WebServices
{
    public class WebServiceAdminBase : WebServiceApiBase
    {
        public WebServiceAdminBase(string token) : base(token)
        {
            URL += "/admin";
        }
    }
}
