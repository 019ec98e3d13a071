/*
 * Shared root for contact-category requests: appends the current user's contact-categories path
 * and leaves the verb and body to subclasses.
 */
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiContactCategoriesBase : WebServiceApiBase
    {
        public WebServiceApiContactCategoriesBase(string token) : base(token)
        {
            URL += "/me/contact-categories";
        }
    }
}
