using System;
using System.IO;
using UnityEngine;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// File, text and screen helpers shared by the toolkit.
    /// </summary>
    public static class GlobalTools
    {
        /// <summary>
        /// Text of a file on disk; empty when it cannot be read.
        /// </summary>
        public static string LoadTextFileAtFullPath(string sFullPath)
        {
            try
            {
                return File.ReadAllText(sFullPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Text of the TextAsset sFolder + sFileName under a Resources folder; the extension is not
        /// part of a Resources path and is dropped. Empty when there is none.
        /// </summary>
        public static string LoadTextFile(string sFileName, string sFolder, string sExtension)
        {
            TextAsset asset = Resources.Load<TextAsset>(sFolder + sFileName);
            return asset != null ? asset.text : string.Empty;
        }

        /// <summary>
        /// Bytes of a file on disk, else of a TextAsset under a Resources folder; null when neither
        /// exists.
        /// </summary>
        public static byte[] LoadBinaryFile(string sPath)
        {
            if (File.Exists(sPath))
                return File.ReadAllBytes(sPath);
            TextAsset asset = Resources.Load<TextAsset>(sPath);
            return asset != null ? asset.bytes : null;
        }

        /// <summary>
        /// "true"/"false" in any case, or a number (not 0 is true); anything else gives the default.
        /// </summary>
        public static bool ReadBool(string sValue, bool bDefault)
        {
            sValue = sValue?.Trim();
            if (bool.TryParse(sValue, out bool bResult))
                return bResult;
            return int.TryParse(sValue, out int nValue) ? nValue != 0 : bDefault;
        }

        /// <summary>
        /// Splits a duration, e.g. 90061 s gives 1 day, 1 hour, 1 minute and 1 second.
        /// </summary>
        public static void ConvertTime(uint nTimeInSeconds, out uint nDays, out uint nHours, out uint nMinutes, out uint nSeconds)
        {
            nDays = nTimeInSeconds / 86400;
            nHours = nTimeInSeconds / 3600 % 24;
            nMinutes = nTimeInSeconds / 60 % 60;
            nSeconds = nTimeInSeconds % 60;
        }

        /// <summary>
        /// The screen's DPI, 0 when the device does not tell it.
        /// </summary>
        public static float GetDPI()
        {
            return Screen.dpi;
        }
    }
}
