/*
 * Puts /favorites in front of favorites request paths; the subclasses choose the method.
 */
namespace App.WebServices
{
    public class WebServiceApiFavoritesBase : WebServiceApiBase
    {
        public WebServiceApiFavoritesBase(string token) : base(token)
        {
            URL += "/favorites";
        }
    }
}
