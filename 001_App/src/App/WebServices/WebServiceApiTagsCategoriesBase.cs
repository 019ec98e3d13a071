/*
 * Shared root for tag-category requests: extends the tags base path with /categories for
 * subclasses.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiTagsCategoriesBase : WebServiceApiTagsBase
    {
        public WebServiceApiTagsCategoriesBase(string token) : base(token)
        {
            URL += "/categories";
        }
    }
}
