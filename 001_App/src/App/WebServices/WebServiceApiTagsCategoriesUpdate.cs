/*
 * Updates a tag category with a PATCH on its id path. It always sends the name, a slug recomputed
 * from the name, and the description.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiTagsCategoriesUpdate : WebServiceApiTagsCategoriesBase
    {
        public WebServiceApiTagsCategoriesUpdate(string token, string id, string name, string description)
            : base(token)
        {
            _requestType = RequestType.PATCH;
            URL += "/" + id;
            // A blank description goes out as an empty string, as in creation, so all three keys
            // are always present in the body.
            var bodyDict = new System.Collections.Generic.Dictionary<string, object>
            {
                { "name", name },
                { "slug", SlugHelper.ToSlug(name) },
                { "description", string.IsNullOrWhiteSpace(description) ? string.Empty : description }
            };
            _requestPostData = JSON.Serialize(bodyDict, false);
        }
    }
}
