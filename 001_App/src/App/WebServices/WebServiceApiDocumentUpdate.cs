/*
 * Builds a multipart PUT_FORM that updates one document at /documents/{id}. One overload
 * re-encodes a Texture2D to JPEG only when a texture is given. The other always attaches bytes
 * that the caller supplies, with a filename and MIME type. Both add context and description only
 * when non-empty, and campus and establishment only when they have a value.
 */
using UnityEngine;

namespace App.WebServices
{
    public class WebServiceApiDocumentUpdate : WebServiceApiDocumentBase
    {
        public WebServiceApiDocumentUpdate(
            string token,
            string id,
            string name,
            string description,
            Texture2D tex,
            int? campusId = null,
            int? establishmentId = null,
            string context = null) : base(token)
        {
            URL += "/" + id;
            _requestType = RequestType.PUT_FORM;

            _requestPostFormData = new WWWForm();
            // name is added without any check, unlike every optional field below it.
            _requestPostFormData.AddField("name", name);
            // Both form overloads forward context when one is given.
            if (!string.IsNullOrEmpty(context))
                _requestPostFormData.AddField("context", context);
            if (!string.IsNullOrEmpty(description))
                _requestPostFormData.AddField("description", description);
            // The ids go into the form as strings through ToString, so 7 becomes "7"; a null id
            // leaves the field out.
            if (campusId.HasValue)
                _requestPostFormData.AddField("campus_id", campusId.Value.ToString());
            if (establishmentId.HasValue)
                _requestPostFormData.AddField("establishment_id", establishmentId.Value.ToString());
            // Only re-upload the binary when the caller actually swapped the image/file
            if (tex != null)
            {
                // The image is encoded as JPEG at quality 85, and the upload filename comes from
                // the document name through SanitizeFilename plus .jpg; for example, "naïve"
                // becomes naive.jpg, and a null name becomes document.jpg.
                byte[] bytes = tex.EncodeToJPG(85);
                _requestPostFormData.AddBinaryData("file", bytes, SanitizeFilename(name) + ".jpg", "image/jpeg");
            }
        }

        public WebServiceApiDocumentUpdate(
            string token,
            string id,
            string name,
            string description,
            byte[] fileBytes,
            string filename,
            string mime,
            int? campusId = null,
            int? establishmentId = null,
            string context = null) : base(token)
        {
            URL += "/" + id;
            _requestType = RequestType.PUT_FORM;

            _requestPostFormData = new WWWForm();
            _requestPostFormData.AddField("name", name);
            if (!string.IsNullOrEmpty(context))
                _requestPostFormData.AddField("context", context);
            if (!string.IsNullOrEmpty(description))
                _requestPostFormData.AddField("description", description);
            if (campusId.HasValue)
                _requestPostFormData.AddField("campus_id", campusId.Value.ToString());
            if (establishmentId.HasValue)
                _requestPostFormData.AddField("establishment_id", establishmentId.Value.ToString());
            // The file part is always attached here; SanitizeFilename turns a null or empty
            // filename into "document" and drops accents and non-ASCII characters.
            _requestPostFormData.AddBinaryData("file", fileBytes, SanitizeFilename(filename), mime);
        }
    }
}
