/*
 * Builds a PATCH to /documents/{id} that updates a text document through a JSON body.
 */
using System.Collections.Generic;
using ExternalTools.Common.Tools;

namespace App.WebServices
{
    public class WebServiceApiDocumentUpdateText : WebServiceApiDocumentBase
    {
        public WebServiceApiDocumentUpdateText(
            string token,
            string id,
            string name,
            string description,
            string textContent,
            int? campusId = null,
            int? establishmentId = null,
            string context = null) : base(token)
        {
            URL += "/" + id;
            _requestType = RequestType.PATCH;

            // name and text_content are always written, with null sent as an empty string;
            // description and context are added only when non-empty, and the ids only when they
            // have a value, so 0 is still sent.
            var payload = new Dictionary<string, object>
            {
                { "name", name ?? string.Empty }
            };

            if (!string.IsNullOrEmpty(description))
                payload["description"] = description;
            payload["text_content"] = textContent ?? string.Empty;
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
