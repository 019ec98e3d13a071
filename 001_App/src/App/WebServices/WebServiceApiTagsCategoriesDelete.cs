/*
 * Deletes a tag category with a DELETE on /categories/{id}; the string id is appended without
 * escaping.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiTagsCategoriesDelete : WebServiceApiTagsCategoriesBase
    {
        public WebServiceApiTagsCategoriesDelete(string token, string id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += "/" + id;
        }
    }
}
