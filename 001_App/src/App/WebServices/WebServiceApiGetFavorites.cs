/*
 * Issues a GET on the bare /favorites path to fetch the favorites.
 */
namespace App.WebServices
{
    public class WebServiceApiGetFavorites : WebServiceApiFavoritesBase
    {
        public WebServiceApiGetFavorites(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
