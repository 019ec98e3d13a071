/*
 * Sends a referent invitation with a POST whose body always holds the name and the email.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReferentInviteCreate : WebServiceApiReferentInvitesBase
    {
        public WebServiceApiReferentInviteCreate(string token, string name, string email, string referentType = null)
            : base(token)
        {
            _requestType = RequestType.POST;
            var body = new Dictionary<string, object>
            {
                { "name", name },
                { "email", email }
            };
            // A null or empty referentType leaves referent_type out of the body rather than
            // sending an empty value.
            if (!string.IsNullOrEmpty(referentType))
                body["referent_type"] = referentType;
            _requestPostData = JSON.Serialize(body, false);
        }
    }
}
