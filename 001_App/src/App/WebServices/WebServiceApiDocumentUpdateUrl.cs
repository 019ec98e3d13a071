/*
 * Builds the PATCH that edits a URL document at /documents/{id}; unlike creation, it sends no type
 * key, only the fields below as JSON.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiDocumentUpdateUrl : WebServiceApiDocumentBase
    {
        public WebServiceApiDocumentUpdateUrl(
            string token,
            string id,
            string name,
            string description,
            string externalUrl,
            string previewImageUrl,
            string previewTitle,
            string previewDescription,
            int? campusId = null,
            int? establishmentId = null,
            string context = null) : base(token)
        {
            URL += "/" + id;
            _requestType = RequestType.PATCH;

            // name is always present, and a null name is sent as an empty string.
            var payload = new Dictionary<string, object>
            {
                { "name", name ?? string.Empty }
            };

            if (!string.IsNullOrEmpty(description))
                payload["description"] = description;
            // external_url is written without any check, so a null link is sent as an empty
            // string; the preview fields next to it appear only when non-empty.
            payload["external_url"] = externalUrl ?? string.Empty;
            if (!string.IsNullOrEmpty(previewImageUrl))
                payload["preview_image_url"] = previewImageUrl;
            if (!string.IsNullOrEmpty(previewTitle))
                payload["preview_title"] = previewTitle;
            if (!string.IsNullOrEmpty(previewDescription))
                payload["preview_description"] = previewDescription;
            // The ids appear only when the nullable has a value, so null omits the key while 0 is
            // sent as 0.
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
