/*
 * Probes network access with one web request inside a coroutine and records the outcome in a
 * static flag.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace ExternalTools.Tools
{
    public static class CheckForInternet
    {
        /// <summary>
        /// Starts true, so it reads as online until a Run completes.
        /// </summary>
        public static bool haveInternet { get; private set; } = true;



        // Runs the coroutine

        public static IEnumerator Run(int timeout = 10)
        {
            var uwr = new UnityWebRequest("https://google.com");

            uwr.downloadHandler = new DownloadHandlerBuffer();
            uwr.timeout = timeout;
            uwr.SendWebRequest();
            float startTime = Time.time;
            bool isTimeout = false;

            // Polls once per frame; the manual check uses scaled game time from Time.time, while
            // uwr.timeout separately bounds the request in seconds.
            while (!uwr.isDone && !isTimeout)
            {
                if (Time.time - startTime > timeout)
                {
                    isTimeout = true;
                    Debug.LogWarning($"CheckForInternet : Timeout : {(Time.time-startTime)}, (timeout : {timeout}s)");
                }
                yield return null;
            }

            // Any request error or the frame-time timeout marks the connection as missing.
            haveInternet = string.IsNullOrEmpty(uwr.error) && !isTimeout;

            if (!haveInternet)
                Debug.LogWarning("Check Internet connection failed. Error : " + uwr.error);
        }
    }
}
