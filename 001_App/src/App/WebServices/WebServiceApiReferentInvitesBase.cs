/*
 * Shared root for referent-invite requests: appends the current user's referent-invites path for
 * subclasses to extend.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReferentInvitesBase : WebServiceApiBase
    {
        public WebServiceApiReferentInvitesBase(string token) : base(token)
        {
            URL += "/me/referent-invites";
        }
    }
}
