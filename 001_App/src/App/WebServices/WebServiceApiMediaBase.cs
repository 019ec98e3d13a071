/*
 * Puts /media in front of media request paths; it sets no request method.
 */
namespace App.WebServices
{
    public class WebServiceApiMediaBase : WebServiceApiBase
    {
        public WebServiceApiMediaBase(string token) : base(token)
        {
            URL += "/media";
        }
    }
}
