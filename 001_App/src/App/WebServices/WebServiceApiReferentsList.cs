/*
 * Lists the current user's referents with a GET on /me/referents, with no paging or filters.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReferentsList : WebServiceApiBase
    {
        public WebServiceApiReferentsList(string token) : base(token)
        {
            URL += "/me/referents";
            _requestType = RequestType.GET;
        }
    }
}
