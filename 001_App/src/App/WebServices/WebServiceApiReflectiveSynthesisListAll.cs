/*
 * Pages through all syntheses, not just those of one session, with a GET; the defaults give
 * /syntheses?limit=20&offset=0.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiReflectiveSynthesisListAll : WebServiceApiReflectiveBase
    {
        public WebServiceApiReflectiveSynthesisListAll(string token, int limit = 20, int offset = 0) : base(token)
        {
            _requestType = RequestType.GET;
            URL += string.Format("/syntheses?limit={0}&offset={1}", limit, offset);
        }
    }
}
