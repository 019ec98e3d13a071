/*
 * Shared root for group-category requests: appends the current user's group-categories path for
 * subclasses to extend.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiGroupCategoriesBase : WebServiceApiBase
    {
        public WebServiceApiGroupCategoriesBase(string token) : base(token)
        {
            URL += "/me/group-categories";
        }
    }
}
