/*
 * Sends the full favorites list in a PUT to /favorites, with a JSON body whose items key holds the
 * list.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiSetFavorites : WebServiceApiFavoritesBase
    {
        public WebServiceApiSetFavorites(string token, List<string> items) : base(token)
        {
            // PUT carries the whole list at once, unlike the single-item PATCH to /favorites/add.
            _requestType = RequestType.PUT;

            Dictionary<string, object> contents = new Dictionary<string, object>();
            contents.Add("items", items); // List is serialized as array automatically

            _requestPostData = JSON.Serialize(contents);
        }
    }
}
