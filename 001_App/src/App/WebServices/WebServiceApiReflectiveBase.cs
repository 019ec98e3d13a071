/*
 * Puts /reflective in front of reflective request paths; it sets no request method.
 */
namespace App.WebServices
{
    public class WebServiceApiReflectiveBase : WebServiceApiBase
    {
        public WebServiceApiReflectiveBase(string token) : base(token)
        {
            URL += "/reflective";
        }
    }
}
