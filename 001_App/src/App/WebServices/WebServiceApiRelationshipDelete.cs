/*
 * Deletes a relationship by id with a DELETE on /relationships/{id}; id 6 gives /relationships/6.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipDelete : WebServiceApiRelationshipsBase
    {
        public WebServiceApiRelationshipDelete(string token, int relationshipId) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += string.Format("/{0}", relationshipId);
        }
    }
}
