/*
 * Persistent singleton that saves a PNG screenshot each time the capture key is pressed. The key
 * is F6 unless a subclass overrides captureKey. Files go into a Screenshots folder one level above
 * Application.dataPath, which Awake creates.
 */
using UnityEngine;
using System;
using System.IO;

namespace ExternalTools.Common.Tools
{
    public class CaptureManager : PersistentSingleton<CaptureManager>
    {
        public const KeyCode DEFAULT_CAPTURE_KEY = KeyCode.F6;
        const string SCREENSHOT_FOLDER_NAME = "Screenshots";

        static string _screenshotPath;

        protected virtual KeyCode captureKey => DEFAULT_CAPTURE_KEY;

        protected override void Awake()
        {
            base.Awake();    

            // A copy for which IsInstance is false skips the folder setup and returns here.
            if (!IsInstance())
            {
                return;
            }        

            // The "/../" climbs one level above the data folder. CreateDirectory leaves an
            // existing folder as it is.
            _screenshotPath = Application.dataPath + "/../" + SCREENSHOT_FOLDER_NAME + "/";

            Directory.CreateDirectory(_screenshotPath);
            Debug.Log(_screenshotPath);
        }

        protected string _nowStringTime
        {
            get
            {
                // Milliseconds since the Unix epoch in UTC are appended after the date, so two
                // shots taken on the same day get different names.
                string now = (DateTime.Now.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds.ToString();
                return DateTime.Now.ToString("_yyyy-MM-dd") + "_(" + now + ")";
            }
        }

        protected string _pictureStringFormat  => ".png";

        void Update()
        {
            if (Input.GetKeyDown(captureKey))
            {
                TakeScreenShoot();
            }
        }

        private void TakeScreenShoot()
        {
            Debug.Log(_screenshotPath + "screenCapture" + _nowStringTime + _pictureStringFormat);

            // The name is rebuilt here rather than reused from the log line. Because
            // _nowStringTime is read again, the saved name can differ from the logged one by a few
            // milliseconds.
            ScreenCapture.CaptureScreenshot(_screenshotPath + "screenCapture" + _nowStringTime + _pictureStringFormat);
        }
    }
}
