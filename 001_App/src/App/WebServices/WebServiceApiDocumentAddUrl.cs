/*
 * Builds the POST that creates a URL-type document under the documents path, sending a JSON body
 * whose type is always url.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiDocumentAddUrl : WebServiceApiDocumentBase
    {
        public WebServiceApiDocumentAddUrl(
            string token,
            string name,
            string description,
            string externalUrl,
            string previewImageUrl,
            string previewTitle,
            string previewDescription,
            int? campusId = null,
            int? establishmentId = null,
            string context = null)
            : base(token)
        {
            _requestType = RequestType.POST;

            // type and name are always present; a null name is sent as an empty string rather than
            // being left out.
            var payload = new Dictionary<string, object>
            {
                { "type", "url" },
                { "name", name ?? string.Empty }
            };

            // The optional text fields are added only when non-empty, so null and an empty string
            // both leave the key out; external_url, by contrast, is always written, and a null
            // link becomes an empty string.
            if (!string.IsNullOrEmpty(description))
                payload["description"] = description;
            payload["external_url"] = externalUrl ?? string.Empty;
            if (!string.IsNullOrEmpty(previewImageUrl))
                payload["preview_image_url"] = previewImageUrl;
            if (!string.IsNullOrEmpty(previewTitle))
                payload["preview_title"] = previewTitle;
            if (!string.IsNullOrEmpty(previewDescription))
                payload["preview_description"] = previewDescription;
            // The ids are sent only when the nullable has a value, so null omits the key while 0
            // is sent as 0.
            if (campusId.HasValue)
                payload["campus_id"] = campusId.Value;
            if (establishmentId.HasValue)
                payload["establishment_id"] = establishmentId.Value;
            if (!string.IsNullOrEmpty(context))
                payload["context"] = context;

            _requestPostData = JSON.Serialize(payload);
        }
    }
}
