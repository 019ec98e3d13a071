/*
 * Shared root for relationship requests: appends the relationships path for subclasses to extend
 * with ids and actions.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiRelationshipsBase : WebServiceApiBase
    {
        public WebServiceApiRelationshipsBase(string token) : base(token)
        {
            URL += "/relationships";
        }
    }
}
