using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiTagsCategoriesGet : WebServiceApiTagsCategoriesBase
    {
        /// <summary>
        /// Gets the list of all categories.
        /// </summary>
        /// <param name="token">The API token for authentication.</param>
        public WebServiceApiTagsCategoriesGet(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
