/*
 * Lists the current user's group categories by setting GET on the path from the group-categories
 * base.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupCategoriesList : WebServiceApiGroupCategoriesBase
    {
        public WebServiceApiGroupCategoriesList(string token) : base(token)
        {
            _requestType = RequestType.GET;
        }
    }
}
