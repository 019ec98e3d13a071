/*
 * Accepts a relationship by id with a POST to /relationships/{id}/accept; no body is set here.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipAccept : WebServiceApiRelationshipsBase
    {
        public WebServiceApiRelationshipAccept(string token, int relationshipId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/{0}/accept", relationshipId);
        }
    }
}
