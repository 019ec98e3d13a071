/*
 * Blocks through a relationship by id with a POST to /relationships/{id}/block; no body is set
 * here.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipBlock : WebServiceApiRelationshipsBase
    {
        public WebServiceApiRelationshipBlock(string token, int relationshipId) : base(token)
        {
            _requestType = RequestType.POST;
            URL += string.Format("/{0}/block", relationshipId);
        }
    }
}
