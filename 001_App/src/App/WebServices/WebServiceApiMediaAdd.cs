/*
 * Uploads a texture as a PNG file in a multipart POST to /media, naming the file from the given
 * name plus .png.
 */
using UnityEngine;

namespace App.WebServices
{
    public class WebServiceApiMediaAdd : WebServiceApiMediaBase
    {
        public WebServiceApiMediaAdd(string token, string name, Texture2D tex) : base(token)
        {
            _requestType = RequestType.POST_FORM;

            _requestPostFormData = new WWWForm();
            byte[] bytes = tex.EncodeToPNG();
            _requestPostFormData.AddBinaryData("file", bytes, name + ".png", "image/png");
        }
    }
}
