/*
 * Fetches one synthesis by id with a GET on /syntheses/{id} under the reflective base path, with
 * no session in the URL.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReflectiveSynthesisGet : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSynthesisGet(string token, int synthesisId) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/syntheses/{0}", synthesisId);
        }
    }
}
