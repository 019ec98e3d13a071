using UnityEngine;

namespace ExternalTools.Common.Tools.DebugHelper
{
    /// <summary>
    /// Log keys switched on for this device: a key is on when the PlayerPrefs int
    /// "DebugKey_" + key is not 0.
    /// </summary>
    public static class DebugKeys
    {
        public static bool ShowDebugLog(string sKey)
        {
            return !string.IsNullOrEmpty(sKey) && PlayerPrefs.GetInt("DebugKey_" + sKey, 0) != 0;
        }
    }
}
