using System;
using App.WebServices;

namespace App.Realtime
{
    /// <summary>
    /// Server address used by the realtime socket.
    /// </summary>
    public static class ApiDefines
    {
        /// <summary>
        /// Root of the API, without a trailing slash: <see cref="WebServiceBase.URL_BASE"/>, unless
        /// the BACKEND_URL setting names another address.
        /// </summary>
        public static string baseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("BACKEND_URL");
                return string.IsNullOrEmpty(url) ? WebServiceBase.URL_BASE : url.TrimEnd('/');
            }
        }
    }
}
