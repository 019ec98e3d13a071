/*
 * Creates a tag category with a POST. The body has the name, a slug that SlugHelper derives from
 * the name, and a description.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiTagsCategoriesCreate : WebServiceApiTagsCategoriesBase
    {
        public WebServiceApiTagsCategoriesCreate(string token, string name, string description) : base(token)
        {
            _requestType = RequestType.POST;
            // A null, empty or whitespace-only description is sent as an empty string, never as
            // null.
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
