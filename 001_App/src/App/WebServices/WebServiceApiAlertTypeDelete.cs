/*
 * Deletes one of the current user's alert types by numeric id with a DELETE; id 7 gives
 * /me/alert-types/7.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertTypeDelete : WebServiceApiBase
    {
        public WebServiceApiAlertTypeDelete(string token, int id) : base(token)
        {
            _requestType = RequestType.DELETE;
            URL += string.Format("/me/alert-types/{0}", id);
        }
    }
}
