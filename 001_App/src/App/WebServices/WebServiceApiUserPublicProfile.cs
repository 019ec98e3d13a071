/*
 * Fetches another user's public profile with a GET on /users/{id}/public; id 8 gives
 * /users/8/public.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiUserPublicProfile : WebServiceApiBase
    {
        public WebServiceApiUserPublicProfile(string token, int userId) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/users/{0}/public", userId);
        }
    }
}
