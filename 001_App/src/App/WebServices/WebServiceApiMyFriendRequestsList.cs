/*
 * Lists the current user's friend requests in one direction, paged by limit and offset, with a GET
 * on the friend-requests path.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiMyFriendRequestsList : WebServiceApiBase
    {
        /// <summary>
        /// These are the two direction values defined here; the direction argument is URL-escaped
        /// before it goes into the query.
        /// </summary>
        public const string DIRECTION_INCOMING = "incoming";
        public const string DIRECTION_OUTGOING = "outgoing";

        public WebServiceApiMyFriendRequestsList(string token, string direction, int limit = 20, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            string encodedDirection = UnityWebRequest.EscapeURL(direction);
            URL += string.Format("/me/friend-requests?direction={0}&limit={1}&offset={2}",
                encodedDirection, limit, offset);
        }
    }
}
