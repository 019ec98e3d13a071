/*
 * Creates a text document with no file upload. It sends a JSON POST with type 'text', the name and
 * the text content, plus optional description, campus, establishment and context fields.
 */
using System.Collections.Generic;

namespace App.WebServices
{
    public class WebServiceApiDocumentAddText : WebServiceApiDocumentBase
    {
        // Crée une Document sans upload disque : payload text_content.
        public WebServiceApiDocumentAddText(string token, string name, string description,
                                             string textContent,
                                             int? campusId = null, int? establishmentId = null,
                                             string context = null) : base(token)
        {
            _requestType = RequestType.POST;
            var dic = new Dictionary<string, object>();
            dic["type"]         = "text";
            // Name and text content fall back to empty strings, so both keys are always present.
            dic["name"]         = name ?? string.Empty;
            if (!string.IsNullOrEmpty(description))
                dic["description"] = description;
            dic["text_content"] = textContent ?? string.Empty;
            // Ids go in as numbers here, unlike the form-upload request, where they are sent as
            // strings.
            if (campusId.HasValue)        dic["campus_id"] = campusId.Value;
            if (establishmentId.HasValue) dic["establishment_id"] = establishmentId.Value;
            if (!string.IsNullOrEmpty(context)) dic["context"] = context;
            _requestPostData = ExternalTools.Common.Tools.JSON.Serialize(dic, false);
        }
    }
}
