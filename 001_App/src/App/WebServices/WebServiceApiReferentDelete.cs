/*
 * Deletes a referent by string id with a DELETE on /me/referents/{id}; the id is appended without
 * escaping.
 */
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReferentDelete : WebServiceApiBase
    {
        public WebServiceApiReferentDelete(string token, string id) : base(token)
        {
            URL += "/me/referents/" + id;
            _requestType = RequestType.DELETE;
        }
    }
}
