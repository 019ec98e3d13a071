/*
 * Fetches one page of the user's courses. Limit and offset default to 20 and 0, so passing offset
 * 20 with limit 20 requests the next page.
 */
using ExternalTools.Common.Tools;
using ExternalTools.Common.UI;
using ExternalTools.LangManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace App.WebServices
{
    public class WebServiceApiMeCourses : WebServiceApiBase
    {
        public WebServiceApiMeCourses(string token, int limit = 20, int offset = 0) : base(token)
        {
            _requestType     = RequestType.GET;
            URL             += string.Format("/me/courses?limit={0}&offset={1}", limit, offset);
        }
    }
}
