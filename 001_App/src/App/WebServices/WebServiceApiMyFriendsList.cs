/*
 * Pages through the current user's friends with a GET; the defaults give
 * /me/friends?limit=20&offset=0.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiMyFriendsList : WebServiceApiBase
    {
        public WebServiceApiMyFriendsList(string token, int limit = 20, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/me/friends?limit={0}&offset={1}", limit, offset);
        }
    }
}
