/*
 * Sends the URL to preview as a JSON body in a POST, and exposes three getters that read string
 * fields from the parsed result.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    // Asks the backend for the preview metadata of a URL.
    // The server returns { success, data: { title, description, image_url } }
    public class WebServiceApiDocumentGetUrlPreview : WebServiceApiDocumentBase
    {
        public const string KEY_TITLE = "title";
        public const string KEY_DESCRIPTION = "description";
        public const string KEY_IMAGE_URL = "image_url";

        public WebServiceApiDocumentGetUrlPreview(string token, string urlToPreview) : base(token)
        {
            URL += "/url/preview";
            _requestType = RequestType.POST;
            _timeoutSeconds = 12;
            // A null URL is sent as an empty string, so the body always carries the url key.
            var payload = new Dictionary<string, object>
            {
                { "url", urlToPreview ?? string.Empty }
            };
            _requestPostData = JSON.Serialize(payload);
        }

        /// <summary>
        /// Each getter calls GetResultAsDic on every call instead of caching it, then looks up its
        /// key in that dictionary through DicTools.
        /// </summary>
        public string GetTitle()
        {
            return DicTools.GetValueString(GetResultAsDic(), KEY_TITLE);
        }

        public string GetDescription()
        {
            return DicTools.GetValueString(GetResultAsDic(), KEY_DESCRIPTION);
        }

        public string GetImageUrl()
        {
            return DicTools.GetValueString(GetResultAsDic(), KEY_IMAGE_URL);
        }
    }
}
