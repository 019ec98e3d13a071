/*
 * Shared root for group requests: appends the groups path and lets each subclass set the verb, id
 * and body.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupsBase : WebServiceApiBase
    {
        public WebServiceApiGroupsBase(string token) : base(token)
        {
            URL += "/groups";
        }
    }
}
