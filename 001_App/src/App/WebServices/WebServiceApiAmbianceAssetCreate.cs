/*
 * Uploads one ambiance asset as a hand-built multipart body. The constructor writes a file part, a
 * kind part and an optional title part into a memory stream, then ends the body with the
 * terminating boundary. It hands the resulting bytes and content type to the base request. Once
 * the request completes, GetCreatedAssetDic reads the result and unwraps an optional 'asset'
 * envelope, and GetCreatedAssetId takes the id from that dictionary.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using ExternalTools.Common.Tools;
using UnityEngine;

namespace App.WebServices
{
    // POST /api/ambiance-assets en multipart/form-data manuel (free tier,
    // pas de WWWForm). Une part "file" binaire + une part "kind" + "title"
    // optionnel. Unity encode les BinaryData en octal escaping, donc on
    // construit le body à la main (pattern WebServiceApiDocumentAdd).
    public class WebServiceApiAmbianceAssetCreate : WebServiceApiAmbianceAssetBase
    {
        public WebServiceApiAmbianceAssetCreate(string token, byte[] fileBytes, string filename, string mime,
                                                string kind, string title) : base(token)
        {
            _requestType = RequestType.POST_FORM;
            // A fresh GUID in 'N' form (32 hex digits, no dashes) keeps the boundary from showing
            // up inside the file bytes. The same string must appear in the content type and in
            // every part delimiter.
            string boundary = "----BrarezaBoundary" + System.Guid.NewGuid().ToString("N");
            _requestRawContentType = "multipart/form-data; boundary=" + boundary;
            using (var ms = new MemoryStream())
            {
                WriteFilePart(ms, boundary, "file", filename, mime, fileBytes);
                WriteTextPart(ms, boundary, "kind", kind);
                // A null or empty title writes no part at all.
                if (!string.IsNullOrEmpty(title))
                    WriteTextPart(ms, boundary, "title", title);
                // The closing delimiter carries two trailing dashes. Without it the multipart
                // message is not terminated.
                byte[] closer = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
                ms.Write(closer, 0, closer.Length);
                _requestRawBody = ms.ToArray();
            }
            // Logs at most the first 512 bytes, or the whole body if it is shorter, so large
            // uploads are not dumped in full.
            int bodyHeadLen = System.Math.Min(512, _requestRawBody.Length);
            Debug.Log("[AmbianceAssetCreate] outerCT=" + _requestRawContentType +
                      " bodyHead=" + Encoding.UTF8.GetString(_requestRawBody, 0, bodyHeadLen));
        }

        // Retourne l'id numérique de l'asset créé, ou null.
        public string GetCreatedAssetId()
        {
            var dic = GetCreatedAssetDic();
            return dic == null ? null : DicTools.GetValueString(dic, "id");
        }

        // L'asset créé, où qu'il soit rangé : enveloppé sous "asset" si le
        // backend l'imbrique, sinon le dict racine lui-même.
        public Dictionary<string, object> GetCreatedAssetDic()
        {
            var dic = GetResultAsDic();
            if (dic == null)
                return null;
            // Example: {"asset":{"id":7}} returns the inner dict and {"id":7} returns itself. An
            // 'asset' key that holds a non-dictionary also falls back to the root.
            if (dic.TryGetValue("asset", out object inner) && inner is Dictionary<string, object> assetDic)
                return assetDic;
            return dic;
        }

        private static void WriteFilePart(MemoryStream ms, string boundary,
                                          string name, string filename, string mime, byte[] data)
        {
            // Each part header ends with a blank line (CRLF CRLF) before the raw bytes. A CRLF
            // after the data separates the part from the next delimiter.
            string hdr = "--" + boundary + "\r\n" +
                         "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + filename + "\"\r\n" +
                         "Content-Type: " + mime + "\r\n\r\n";
            byte[] hb = Encoding.UTF8.GetBytes(hdr);
            ms.Write(hb, 0, hb.Length);
            ms.Write(data, 0, data.Length);
            byte[] tb = Encoding.UTF8.GetBytes("\r\n");
            ms.Write(tb, 0, tb.Length);
        }

        private static void WriteTextPart(MemoryStream ms, string boundary, string name, string value)
        {
            // Header and value are UTF-8 encoded together. A null value concatenates as an empty
            // string.
            string txt = "--" + boundary + "\r\n" +
                         "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" +
                         value + "\r\n";
            byte[] tb = Encoding.UTF8.GetBytes(txt);
            ms.Write(tb, 0, tb.Length);
        }
    }
}
