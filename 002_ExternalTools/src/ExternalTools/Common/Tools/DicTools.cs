using System;
using System.Collections.Generic;
using System.Globalization;

namespace ExternalTools.Common.Tools
{
    /// <summary>
    /// Typed reads from the dictionaries that JSON.Deserialize gives. A null dictionary, a missing
    /// key, a null value or a value that does not convert gives the default; numbers written as
    /// text are parsed with the invariant culture.
    /// </summary>
    public static class DicTools
    {
        public static object GetValue(Dictionary<string, object> dic, string sKey)
        {
            object value = null;
            if (dic != null && sKey != null)
                dic.TryGetValue(sKey, out value);
            return value;
        }

        /// <summary>
        /// Numbers and bools are given as their JSON text, e.g. 12 gives "12" and true "true";
        /// an object or an array gives the default.
        /// </summary>
        public static string GetValueString(Dictionary<string, object> dic, string sKey, string sDefault = null)
        {
            return AsString(GetValue(dic, sKey), sDefault);
        }

        public static int GetValueInt32(Dictionary<string, object> dic, string sKey, int nDefault = 0)
        {
            return To(GetValue(dic, sKey), nDefault, Convert.ToInt32);
        }

        public static long GetValueLong(Dictionary<string, object> dic, string sKey, long nDefault = 0)
        {
            return To(GetValue(dic, sKey), nDefault, Convert.ToInt64);
        }

        public static float GetValueFloat(Dictionary<string, object> dic, string sKey, float fDefault = 0f)
        {
            return To(GetValue(dic, sKey), fDefault, Convert.ToSingle);
        }

        /// <summary>
        /// Numbers are true when not 0; text reads "true"/"false" in any case, or a number.
        /// </summary>
        public static bool GetValueBool(Dictionary<string, object> dic, string sKey, bool bDefault = false)
        {
            object value = GetValue(dic, sKey);
            if (value is string s && !bool.TryParse(s, out _))
                return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n != 0 : bDefault;
            return To(value, bDefault, Convert.ToBoolean);
        }

        /// <summary>
        /// The enum member named by the text, in any case; anything else gives the default.
        /// </summary>
        public static T GetValueStringAsEnum<T>(Dictionary<string, object> dic, string sKey, T eDefault) where T : struct, Enum
        {
            return Enum.TryParse(GetValueString(dic, sKey), true, out T result) ? result : eDefault;
        }

        public static Dictionary<string, object> GetValueDictionary(Dictionary<string, object> dic, string sKey)
        {
            return GetValue(dic, sKey) as Dictionary<string, object>;
        }

        public static List<object> GetValueList(Dictionary<string, object> dic, string sKey)
        {
            return GetValue(dic, sKey) as List<object>;
        }

        /// <summary>
        /// Null when the key holds no list; an item that does not convert becomes 0.
        /// </summary>
        public static float[] GetValueListAsFloatArray(Dictionary<string, object> dic, string sKey)
        {
            return GetValueListAsFloatArray(GetValueList(dic, sKey));
        }

        public static float[] GetValueListAsFloatArray(List<object> list)
        {
            return list?.ConvertAll(o => To(o, 0f, Convert.ToSingle)).ToArray();
        }

        public static int[] GetValueListAsIntArray(Dictionary<string, object> dic, string sKey)
        {
            return GetValueListAsIntArray(GetValueList(dic, sKey));
        }

        public static int[] GetValueListAsIntArray(List<object> list)
        {
            return list?.ConvertAll(o => To(o, 0, Convert.ToInt32)).ToArray();
        }

        /// <summary>
        /// Null when the key holds no list; items are given as GetValueString gives them.
        /// </summary>
        public static string[] GetValueListAsStringArray(Dictionary<string, object> dic, string sKey)
        {
            return GetValueList(dic, sKey)?.ConvertAll(o => AsString(o, null)).ToArray();
        }

        static string AsString(object value, string sDefault)
        {
            if (value is bool b)
                return b ? "true" : "false";
            return value is IConvertible ? Convert.ToString(value, CultureInfo.InvariantCulture) : sDefault;
        }

        static T To<T>(object value, T tDefault, Func<object, IFormatProvider, T> convert)
        {
            if (!(value is IConvertible))
                return tDefault;
            try
            {
                return convert(value, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return tDefault;
            }
        }
    }

    /// <summary>
    /// The DicTools reads that callers write as extension methods, dic.GetValueString(key).
    /// </summary>
    public static class DicExtensions
    {
        public static string GetValueString(this Dictionary<string, object> dic, string sKey, string sDefault = null) => DicTools.GetValueString(dic, sKey, sDefault);

        public static int GetValueInt32(this Dictionary<string, object> dic, string sKey, int nDefault = 0) => DicTools.GetValueInt32(dic, sKey, nDefault);

        public static List<object> GetValueList(this Dictionary<string, object> dic, string sKey) => DicTools.GetValueList(dic, sKey);

        public static string[] GetValueListAsStringArray(this Dictionary<string, object> dic, string sKey) => DicTools.GetValueListAsStringArray(dic, sKey);
    }
}
