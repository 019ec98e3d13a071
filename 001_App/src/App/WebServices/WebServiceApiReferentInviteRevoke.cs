/*
 * Revokes a referent invite by numeric id with a DELETE; id 3 gives /me/referent-invites/3.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReferentInviteRevoke : WebServiceApiReferentInvitesBase
    {
        public WebServiceApiReferentInviteRevoke(string token, int id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += string.Format("/{0}", id);
        }
    }
}
