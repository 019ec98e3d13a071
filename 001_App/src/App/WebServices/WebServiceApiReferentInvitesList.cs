/*
 * Lists the current user's referent invites with a GET on the invites base path, adding no query
 * or body.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReferentInvitesList : WebServiceApiReferentInvitesBase
    {
        public WebServiceApiReferentInvitesList(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
