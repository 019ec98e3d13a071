/*
 * Lists relationships with a GET, optionally filtered by type and status, and always paged by
 * limit and offset.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipsList : WebServiceApiRelationshipsBase
    {
        public WebServiceApiRelationshipsList(string token, string type = null, string status = null,
            int limit = 20, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            // Filters come first and are URL-escaped, with paging last. Status "a" with the
            // defaults gives ?status=a&limit=20&offset=0, and no filters give ?limit=20&offset=0.
            var queryParts = new List<string>();
            if (!string.IsNullOrEmpty(type))
            {
                queryParts.Add("type=" + UnityWebRequest.EscapeURL(type));
            }
            if (!string.IsNullOrEmpty(status))
            {
                queryParts.Add("status=" + UnityWebRequest.EscapeURL(status));
            }
            queryParts.Add(string.Format("limit={0}", limit));
            queryParts.Add(string.Format("offset={0}", offset));
            URL += "?" + string.Join("&", queryParts);
        }
    }
}
