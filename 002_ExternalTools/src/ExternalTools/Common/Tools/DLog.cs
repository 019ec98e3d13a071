/*
 * Wraps Unity's Debug logging so that messages carry the caller's stack trace and can be removed
 * from builds. The base methods are marked Conditional("USELOG"), so their calls disappear unless
 * that symbol is defined. The keyed overloads turn an enum key into its name, ask
 * DebugKeys.ShowDebugLog whether that key is enabled, and only then forward to the matching base
 * method.
 */
using System.Diagnostics;
using UnityEngine;
using ExternalTools.Common.Tools.DebugHelper;

namespace ExternalTools.Common.Tools
{
    public class DLog
    {
        /// <summary>
        /// When USELOG is not defined where a call is compiled, the compiler removes the whole
        /// call, including the evaluation of its arguments.
        /// </summary>
        [Conditional("USELOG")]
        public static void Log(string log, UnityEngine.Object context = null)
        {
            // The captured trace also includes this method's frame and, for keyed calls, the
            // wrapper frames above it.
            var stackTrace = new StackTrace(); // get call stack
            log = log + "\n\n" + stackTrace;
            Debug.Log(log, context);
        }

        [Conditional("USELOG")]
        public static void LogWarning(string log, UnityEngine.Object context = null)
        {
            var stackTrace = new StackTrace(); // get call stack
            log = log + "\n\n" + stackTrace;
            Debug.LogWarning(log, context);
        }

        [Conditional("USELOG")]
        public static void LogError(string log, UnityEngine.Object context = null)
        {
            var stackTrace = new StackTrace(); // get call stack
            log = log + "\n\n" + stackTrace;
            Debug.LogError(log, context);
        }

        [Conditional("USELOG")]
        public static void LogWebservice(string log, UnityEngine.Object context = null)
        {
            var stackTrace = new StackTrace(); // get call stack
            log = log + "\n\n" + stackTrace;
            Debug.Log(log, context);
        }

        [Conditional("USELOG")]
        public static void LogWarningWebservice(string log, UnityEngine.Object context = null)
        {
            var stackTrace = new StackTrace(); // get call stack
            log = log + "\n\n" + stackTrace;
            Debug.Log(log, context);
        }

        /// <summary>
        /// No stack trace is added because the exception already has its own.
        /// </summary>
        [Conditional("USELOG")]
        public static void LogException(System.Exception e, UnityEngine.Object context = null)
        {
            Debug.LogException(e, context);
        }


        /// <summary>
        /// The key passes through as its enum name, so MyKeys.Network becomes the string "Network"
        /// for the string-keyed overload.
        /// </summary>
        public static void Log<T>(string log, T enumKey, UnityEngine.Object context = null) where T : System.Enum
        {
            Log(log, enumKey.ToString(), context);
        }

        /// <summary>
        /// This method is not conditional, so ShowDebugLog still runs without USELOG; the Log call
        /// inside it is removed only when DLog itself is compiled without the symbol.
        /// </summary>
        public static void Log(string log, string key, UnityEngine.Object context = null)
        {
            if (DebugKeys.ShowDebugLog(key))
                Log(log, context);
        }

        public static void LogWarning<T>(string log, T enumKey, UnityEngine.Object context = null) where T : System.Enum
        {
            LogWarning(log, enumKey.ToString(), context);
        }

        public static void LogWarning(string log, string key, UnityEngine.Object context = null)
        {
            if (DebugKeys.ShowDebugLog(key))
                LogWarning(log, context);
        }

        public static void LogError<T>(string log, T enumKey, UnityEngine.Object context = null) where T : System.Enum
        {
            LogError(log, enumKey.ToString(), context);
        }

        public static void LogError(string log, string key, UnityEngine.Object context = null)
        {
            if (DebugKeys.ShowDebugLog(key))
                LogError(log, context);
        }

        public static void LogWebservice<T>(string log, T enumKey, UnityEngine.Object context = null) where T : System.Enum
        {
            LogWebservice(log, enumKey.ToString(), context);
        }

        public static void LogWebservice(string log, string key, UnityEngine.Object context = null)
        {
            if (DebugKeys.ShowDebugLog(key))
                LogWebservice(log, context);
        }

        public static void LogWarningWebservice<T>(string log, T enumKey, UnityEngine.Object context = null) where T : System.Enum
        {
            LogWarningWebservice(log, enumKey.ToString(), context);
        }

        public static void LogWarningWebservice(string log, string key, UnityEngine.Object context = null)
        {
            if (DebugKeys.ShowDebugLog(key))
                LogWarningWebservice(log, context);
        }
    }
}
