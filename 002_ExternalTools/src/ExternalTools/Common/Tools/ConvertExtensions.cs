using System;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// ConvertTools as extension methods, and the WeakReference read used by InterfaceDelegate.
    /// </summary>
    public static class ConvertExtensions
    {
        public static int ToInt32(this object oValue, int nDefault = 0)
        {
            return ConvertTools.ToInt32(oValue, nDefault);
        }

        public static long ToLong(this object oValue, long nDefault = 0)
        {
            return ConvertTools.ToLong(oValue, nDefault);
        }

        /// <summary>
        /// The target, or null once it has been collected.
        /// </summary>
        public static T Get<T>(this WeakReference<T> weakRef) where T : class
        {
            weakRef.TryGetTarget(out T target);
            return target;
        }
    }
}
