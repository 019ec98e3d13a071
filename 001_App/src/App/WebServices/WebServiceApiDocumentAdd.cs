/*
 * Uploads a document through a Unity WWWForm, either from a texture encoded to JPEG or from raw
 * file bytes with a caller-supplied filename and MIME type. Both constructors add the same text
 * fields, adding the optional ones only when they are set. Each then attaches the payload as the
 * 'file' field.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace App.WebServices
{
    public class WebServiceApiDocumentAdd : WebServiceApiDocumentBase
    {
        // Variante image: encode en JPG.
        public WebServiceApiDocumentAdd(string token, string name, string description, Texture2D tex,
                                        int? campusId = null, int? establishmentId = null,
                                        string context = null) : base(token)
        {
            _requestType = RequestType.POST_FORM;
            _requestPostFormData = new WWWForm();
            // Quality 85 on Unity's 0 to 100 JPEG scale. Encoding runs inside the constructor, so
            // the texture must be readable at this point.
            byte[] data = tex.EncodeToJPG(85);
            _requestPostFormData.AddField("name", name);
            if (!string.IsNullOrEmpty(context))     _requestPostFormData.AddField("context", context);
            if (!string.IsNullOrEmpty(description)) _requestPostFormData.AddField("description", description);
            // Ids are sent as decimal text because form fields are strings. A null id leaves the
            // field out.
            if (campusId.HasValue)                  _requestPostFormData.AddField("campus_id", campusId.Value.ToString());
            if (establishmentId.HasValue)           _requestPostFormData.AddField("establishment_id", establishmentId.Value.ToString());

            // The filename is the document name passed through SanitizeFilename with .jpg
            // appended, and the MIME type is fixed to image/jpeg.
            _requestPostFormData.AddBinaryData("file", data, SanitizeFilename(name) + ".jpg", "image/jpeg");
        }

        // Variante fichier générique (mime/filename fournis par le caller).
        public WebServiceApiDocumentAdd(string token, string name, string description,
                                        byte[] fileBytes, string filename, string mime,
                                        int? campusId = null, int? establishmentId = null,
                                        string context = null) : base(token)
        {
            _requestType = RequestType.POST_FORM;
            _requestPostFormData = new WWWForm();
            _requestPostFormData.AddField("name", name);
            if (!string.IsNullOrEmpty(context))     _requestPostFormData.AddField("context", context);
            if (!string.IsNullOrEmpty(description)) _requestPostFormData.AddField("description", description);
            if (campusId.HasValue)                  _requestPostFormData.AddField("campus_id", campusId.Value.ToString());
            if (establishmentId.HasValue)           _requestPostFormData.AddField("establishment_id", establishmentId.Value.ToString());

            // Here the caller's filename goes through SanitizeFilename, and mime is forwarded as
            // supplied.
            _requestPostFormData.AddBinaryData("file", fileBytes, SanitizeFilename(filename), mime);
        }
    }
}
