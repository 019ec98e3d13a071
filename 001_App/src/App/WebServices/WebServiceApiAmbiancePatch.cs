/*
 * Sends a PATCH for one ambiance with the caller's dictionary serialized as the body, so the
 * caller chooses which fields it carries.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiAmbiancePatch : WebServiceApiAmbianceBase
    {
        public WebServiceApiAmbiancePatch(string token, string id, Dictionary<string, object> patch) : base(token)
        {
            _requestType     = RequestType.PATCH;
            URL              = URL + "/" + id;
            _requestPostData = JSON.Serialize(patch, false);
        }
    }
}
