/*
 * Uploads a texture as the avatar: it is encoded to JPEG at quality 85, logged with its byte size,
 * and posted as the multipart field avatar to /media/avatar.
 */
using UnityEngine;

namespace App.WebServices
{
    public class WebServiceApiMediaAvatar : WebServiceApiMediaBase
    {
        public WebServiceApiMediaAvatar(string token, Texture2D tex) : base(token)
        {
            _requestType = RequestType.POST_FORM;

            URL += "/avatar";

            _requestPostFormData = new WWWForm();
            byte[] bytes = tex.EncodeToJPG(85);
            Debug.Log("WebServiceApiMediaAvatar " + bytes.Length);
            _requestPostFormData.AddBinaryData("avatar", bytes, "avatar.jpg", "image/jpg");
        }
    }
}
