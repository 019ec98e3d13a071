/*
 * Builds a mailto URL from an address, subject and body and opens it with the system's default
 * mail handler.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace ExternalTools.Common.Tools
{
    public static class SendMailTool
    {
        public static void SendEmail(string email, string subject, string body)
        {
            // Subject and body are escaped separately so their characters cannot break the query
            // string; the address is used as given.
            string subjectEscaped = MyEscapeURL(subject);
            string bodyEscaped = MyEscapeURL(body);
            string url = "mailto:" + email + "?subject=" + subjectEscaped + "&body=" + bodyEscaped;
            //faire attention à la limitation d'url windows 32 700 chars ( 10 phrases de 67carctères à peu près)  https://support.microsoft.com/en-gb/topic/maximum-url-length-is-2-083-characters-in-internet-explorer-174e7c8a-6666-f4e0-6fd6-908b53c12246
            if (url.Length > 32700)
            {
                url = url.Substring(0, 32700) + "...";
            }
            Application.OpenURL(url);
        }

        private static string MyEscapeURL(string url)
        {
            // EscapeURL encodes spaces as "+", which mail clients may show literally, so they
            // become "%20".
            return UnityWebRequest.EscapeURL(url).Replace("+", "%20");
        }
    }
}
