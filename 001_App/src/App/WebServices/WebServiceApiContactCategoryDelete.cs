/*
 * Deletes a contact category with a DELETE, appending its numeric id to the base path; id 5 gives
 * .../contact-categories/5.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiContactCategoryDelete : WebServiceApiContactCategoriesBase
    {
        public WebServiceApiContactCategoryDelete(string token, int id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += string.Format("/{0}", id);
        }
    }
}
