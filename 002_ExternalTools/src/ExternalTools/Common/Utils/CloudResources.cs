using ExternalTools.Common.Version;
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;


namespace ExternalTools.Common.Utils
{
    /// <summary>
    /// This class provides functions to read and write text resources from/to the web.
    /// </summary>
    public class CloudResources : MonoBehaviour
    {
        /// <summary>
        /// Load a text resource from an online adress into the application.
        /// Resource will be loaded only if the file exists and if its date is more recent than the current application.
        /// In case the file has been previously loaded once, a second one won't... if the cloud version is older.
        /// </summary>
        /// <param name="resourcesUrl">The base URL to resource folder.</param>
        /// <param name="filename">Resource filename.</param>
        /// <param name="result">Action to execute when loading is done.</param>
        /// <remarks>Define 'DEBUG_CLOUD_RESOURCES' as conditionnal symbol to enable/disable logging.</remarks>
        public static IEnumerator LoadResourceFromCloud(string resourcesUrl, string filename, Action<string> result)
        {
            // The address is the base folder plus "/Resources/" plus the name plus ".json", so
            // filename "items" fetches .../Resources/items.json.
            string url = resourcesUrl + "/Resources/" + filename + ".json";
            // Both PlayerPrefs keys include the filename, so each resource keeps its own cached
            // date and content.
            string keyDate = "fileOnCloudDate" + filename;
            string keyContent = "fileOnCloudContent" + filename;

            UnityWebRequest www = new UnityWebRequest(url, "GET");
            www.downloadHandler = new DownloadHandlerBuffer();
            yield return www.SendWebRequest();

            string postResult = null;
            bool update = false;

            long dateFileOnCloud = 0;
            long dateLocal = 0;

            // A missing key reads back empty and leaves dateLocal at 0, so any valid cloud date
            // beats the cache on first run.
            string localDateString = PlayerPrefs.GetString(keyDate);
            if (!string.IsNullOrEmpty(localDateString))
            {
                dateLocal = long.Parse(localDateString);
            }

            //current backend date to consider
            long currentDate = UtilsDateFormat.GetTimestampFromUnixEpoch(DateTime.Parse(Version.Version.GetDate()));

            //check if there is a file that can be open and ifs date
            if (www.result == UnityWebRequest.Result.Success)
            {
                // The Last-Modified header and the build date are both turned into Unix
                // timestamps, so they compare in the same unit. The cloud copy is used only when
                // it is newer than both the cached copy and the build.
                dateFileOnCloud = UtilsDateFormat.GetTimestampFromUnixEpoch(DateTime.Parse(www.GetResponseHeader("Last-Modified")));
                //update post result if the cloud version is newer than backend and local version
                update = (dateFileOnCloud > dateLocal) && (dateFileOnCloud > currentDate);
            }

            //Get resource from cloud
            if (update)
            {
                using (MemoryStream stream = new MemoryStream(www.downloadHandler.data))
                {
                    try
                    {
                        postResult = new StreamReader(stream).ReadToEnd();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("Get text data from cloud failed! " + e);
                        // Clearing the flag lets the cached copy below be tried, and keeps the
                        // broken download out of the cache.
                        update = false;
                    }
                }
            }

            //get it from local if either there is no connexion or the backend is older than local version
            if (!update && (dateLocal > currentDate))
            {
                // The cache is used only when it is newer than the build. Otherwise postResult
                // stays null and the callback is not called.
                postResult = PlayerPrefs.GetString(keyContent);
            }

            //Save result in playerprefs and pass it to calling thread
            if (!string.IsNullOrEmpty(postResult))
            {
                // Date and content are written together and only for a fresh download, so the
                // stored date always belongs to the stored content.
                if (update)
                {
                    PlayerPrefs.SetString(keyDate, dateFileOnCloud.ToString());
                    PlayerPrefs.SetString(keyContent, postResult);
                }
                // The callback runs at most once, and never when the result is null or empty.
                result?.Invoke(postResult);
            }
        }

        /// <summary>
        /// Write a text resource on a web host.
        /// </summary>
        /// <param name="resourcesUrl">The base URL to resource folder.</param>
        /// <param name="filename">Resource filename.</param>
        /// <param name="filepath">Local filepath to dump.</param>
        public static IEnumerator SaveResourceOnCloud(string resourcesUrl, string filename, string filepath)
        {
            string url = resourcesUrl + "/Resources/" + filename + ".json";

            UnityWebRequest www = new UnityWebRequest(url, "PUT");
            www.uploadHandler = new UploadHandlerFile(filepath);
            // The request is not yielded on. The loop below waits one frame per check until it is
            // done.
            www.SendWebRequest();

            while (!www.isDone)
                yield return null;

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("SaveResourceOnCloud error " + www.error);
            }
        }

        /// <summary>
        /// To enable debugging of cloud resources changes.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_CLOUD_RESOURCES")]
        static void LogCloudResources(string log)
        {
            // Because of the Conditional attribute, calls to this method are removed at compile
            // time unless DEBUG_CLOUD_RESOURCES is defined.
            Debug.Log(log);
        }
    }
}
