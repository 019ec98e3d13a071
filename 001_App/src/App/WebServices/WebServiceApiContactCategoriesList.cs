/*
 * Lists the current user's contact categories by setting GET on the path from the
 * contact-categories base.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiContactCategoriesList : WebServiceApiContactCategoriesBase
    {
        public WebServiceApiContactCategoriesList(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
