/*
 * Builds a PATCH that adds one favorite: the path becomes the favorites prefix plus /add, and the
 * body is a JSON object whose only key is item.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiAddFavorite : WebServiceApiFavoritesBase
    {
        public WebServiceApiAddFavorite(string token, string item) : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += "/add";

            Dictionary<string, object> contents = new Dictionary<string, object>();
            contents.Add("item", item);

            _requestPostData = JSON.Serialize(contents);
        }
    }
}
