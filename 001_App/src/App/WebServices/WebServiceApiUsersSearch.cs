/*
 * Searches users by free text with a GET. The query is URL-escaped, and a null query becomes an
 * empty q, giving /users/search?q=&limit=20.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiUsersSearch : WebServiceApiBase
    {
        public WebServiceApiUsersSearch(string token, string query, int limit = 20) : base(token)
        {
            _requestType = RequestType.GET;
            string encodedQuery = UnityWebRequest.EscapeURL(query ?? "");
            URL += string.Format("/users/search?q={0}&limit={1}", encodedQuery, limit);
        }
    }
}
