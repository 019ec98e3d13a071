/*
 * Sends text to a speech-rendering endpoint and keeps the audio reply as raw bytes. Run is a
 * coroutine that must be iterated to the end before the result properties are read. Each attempt
 * clears those properties first, then SendOnce resolves the URL, posts the JSON body and fills
 * them in. A 401 can lead to a second SendOnce with a new token.
 */
using System;
using System.Collections;
using ExternalTools.Common.Tools;
using UnityEngine.Networking;

namespace App.WebServices
{
    /// <summary>
    /// Proxy for `/tts/edge-render` — sends {text} as JSON and downloads the
    /// audio bytes.
    ///
    /// Does NOT derive from WebServiceApiBase because the response is binary
    /// (not text/JSON). We drive UnityWebRequest directly and expose the raw
    /// bytes after completion. On a 401 the access token is refreshed and the
    /// request is sent once more.
    /// </summary>
    public class WebServiceApiTTSEdgeRender
    {
        private readonly string _renderUrl;
        private readonly string _text;
        /// <summary>
        /// This field is not readonly because Run swaps in the refreshed access token before the
        /// retry.
        /// </summary>
        private string _token;
        /// <summary>
        /// A value of zero or less leaves the request's own timeout untouched.
        /// </summary>
        private readonly int _timeoutSeconds;

        public int errorCode { get; private set; }
        public bool hasFailed { get; private set; }
        /// <summary>Raw audio bytes. Null on failure.</summary>
        public byte[] responseBytes { get; private set; }
        /// <summary>
        /// On failure this holds the response text or the transport error. It holds "empty body"
        /// when a success returned no bytes.
        /// </summary>
        public string errorBody { get; private set; }

        public WebServiceApiTTSEdgeRender(string token, string renderUrl, string text, int timeoutSeconds = 30)
        {
            _token = token;
            _renderUrl = renderUrl;
            _text = text;
            _timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// The retry happens only when the first attempt failed with 401, a token was supplied and
        /// an auth manager is reachable. If the refresh reports false, the 401 results stay in
        /// place.
        /// </summary>
        public IEnumerator Run()
        {
            Reset();
            yield return SendOnce();

            if (hasFailed && errorCode == 401 && !string.IsNullOrEmpty(_token))
            {
                var auth = App.Managers.AppManager.instance != null
                    ? App.Managers.AppManager.instance.authManager
                    : null;
                if (auth != null)
                {
                    bool refreshed = false;
                    yield return auth.EnsureFreshAccessTokenEnum((ok) => { refreshed = ok; });
                    if (refreshed)
                    {
                        _token = auth.accessToken;
                        Reset();
                        yield return SendOnce();
                    }
                }
            }
        }

        /// <summary>
        /// Runs before every attempt so that no bytes or errors from an earlier attempt are left in
        /// the next attempt's results.
        /// </summary>
        private void Reset()
        {
            hasFailed = false;
            errorCode = 0;
            responseBytes = null;
            errorBody = null;
        }

        /// <summary>
        /// Makes one HTTP attempt. It sets errorCode whatever the outcome and marks a failure on a
        /// transport or HTTP error, or on an empty successful body.
        /// </summary>
        private IEnumerator SendOnce()
        {
            string absoluteUrl = ResolveAbsolute(_renderUrl);

            // Only the text is sent; the server picks the voice.
            var bodyDict = new System.Collections.Generic.Dictionary<string, object>
            {
                { "text", _text }
            };
            string bodyJson = JSON.Serialize(bodyDict, false);
            byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);

            using (var req = new UnityWebRequest(absoluteUrl, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(bodyBytes);
                req.uploadHandler.contentType = "application/json";
                req.downloadHandler = new DownloadHandlerBuffer();

                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Accept", "audio/mpeg");
                if (!string.IsNullOrEmpty(_token))
                {
                    req.SetRequestHeader("Authorization", "Bearer " + _token);
                }
                if (_timeoutSeconds > 0)
                {
                    req.timeout = _timeoutSeconds;
                }

                yield return req.SendWebRequest();

                errorCode = (int)req.responseCode;

                // A success with zero bytes still counts as a failure, so responseBytes is
                // non-empty whenever hasFailed is false.
                if (req.result == UnityWebRequest.Result.Success)
                {
                    responseBytes = req.downloadHandler.data;
                    if (responseBytes == null || responseBytes.Length == 0)
                    {
                        hasFailed = true;
                        errorBody = "empty body";
                    }
                }
                else
                {
                    hasFailed = true;
                    // The download handler set above is non-null, so the response text is what
                    // ends up in errorBody.
                    errorBody = req.downloadHandler != null ? req.downloadHandler.text : req.error;
                }
            }
        }

        /// <summary>
        /// A null or empty URL maps to the default host, and absolute http/https URLs are kept as
        /// they are. Relative paths get the default host as a prefix, with a slash added when
        /// missing, so "tts/x" and "/tts/x" resolve the same.
        /// </summary>
        private static string ResolveAbsolute(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return "https://api.service.example";
            }
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                return url;
            }
            if (url.StartsWith("/"))
            {
                return "https://api.service.example" + url;
            }
            return "https://api.service.example/" + url;
        }
    }
}
