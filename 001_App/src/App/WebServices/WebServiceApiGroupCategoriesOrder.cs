/*
 * Sends a new ordering of group categories with a PUT to the order sub-path.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupCategoriesOrder : WebServiceApiGroupCategoriesBase
    {
        public WebServiceApiGroupCategoriesOrder(string token, List<int> ids) : base(token)
        {
            _requestType = RequestType.PUT;
            URL += "/order";
            // The id list is serialized in the order given; for example, [3, 1, 2] is sent with 3
            // first.
            _requestPostData = JSON.Serialize(new Dictionary<string, object>
            {
                { "ids", ids }
            }, false);
        }
    }
}
