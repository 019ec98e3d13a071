/*
 * Lists groups with a GET. The query always carries limit and offset, and adds a type filter only
 * when one is given.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupsList : WebServiceApiGroupsBase
    {
        public WebServiceApiGroupsList(string token, string type = null, int limit = 20, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            var queryParts = new List<string>();
            if (!string.IsNullOrEmpty(type))
            {
                queryParts.Add("type=" + UnityWebRequest.EscapeURL(type));
            }
            // The parts are joined with "&" after a single "?"; type "x", limit 20 and offset 40
            // give ?type=x&limit=20&offset=40. Only the type is URL-escaped.
            queryParts.Add(string.Format("limit={0}", limit));
            queryParts.Add(string.Format("offset={0}", offset));
            URL += "?" + string.Join("&", queryParts);
        }
    }
}
