/*
 * Declines a relationship by id with a POST to /relationships/{id}/decline; no body is set here.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipDecline : WebServiceApiRelationshipsBase
    {
        public WebServiceApiRelationshipDecline(string token, int relationshipId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/{0}/decline", relationshipId);
        }
    }
}
