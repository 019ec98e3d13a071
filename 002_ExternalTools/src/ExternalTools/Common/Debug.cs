using System;
using UnityEngine;

namespace ExternalTools.Common
{
    /// <summary>
    /// The toolkit's log: code in the ExternalTools.Common namespaces reaches this class by the
    /// name Debug. It forwards to UnityEngine.Debug and adds DevLog*, shown in development builds
    /// only.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message, UnityEngine.Object context = null)
        {
            UnityEngine.Debug.Log(message, context);
        }

        public static void LogWarning(object message, UnityEngine.Object context = null)
        {
            UnityEngine.Debug.LogWarning(message, context);
        }

        public static void LogError(object message, UnityEngine.Object context = null)
        {
            UnityEngine.Debug.LogError(message, context);
        }

        public static void LogException(Exception exception, UnityEngine.Object context = null)
        {
            UnityEngine.Debug.LogException(exception, context);
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
            UnityEngine.Debug.DrawRay(start, dir, color, duration);
        }

        public static void DevLogWarning(string message)
        {
            if (UnityEngine.Debug.isDebugBuild)
                UnityEngine.Debug.LogWarning(message);
        }
    }
}
