/*
 * Sends the recipient ids for one alert type with a PUT whose body holds the given id list under
 * recipient_ids.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiAlertRecipientsSet : WebServiceApiAlertRecipientsBase
    {
        public WebServiceApiAlertRecipientsSet(string token, string type, List<string> recipientIds) : base(token)
        {
            _requestType = RequestType.PUT;
            // The type is appended as given, with no URL escaping; for example, type "x" gives
            // .../me/alert-recipients/x.
            URL += "/" + type;
            _requestPostData = JSON.Serialize(new Dictionary<string, object>
            {
                { "recipient_ids", recipientIds }
            }, false);
        }
    }
}
