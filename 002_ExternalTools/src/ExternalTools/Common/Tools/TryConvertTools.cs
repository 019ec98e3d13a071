using System;
using System.Globalization;
using UnityEngine;

namespace ExternalTools.Common.Tools {

    /// <summary>
    /// Each To* method returns true with the converted value, or false with the supplied default.
    /// Null input always gives the default and is not logged. All members are static.
    /// </summary>
    public sealed class TryConvertTools {

        #region __ Basic milestones __
        /// <summary>
        /// Only FormatException falls back to the default. A value outside Int16 range, such as
        /// 70000, throws OverflowException, and an object that is not IConvertible throws
        /// InvalidCastException, to the caller.
        /// </summary>
        public static Boolean ToInt16(object oValue, out Int16 result, Int16 nDefault = 0) {
            if (oValue != null) {
                try {
                    // The current culture is tried first, so a string it accepts is never re-read
                    // with invariant rules.
                    result = Convert.ToInt16(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        // Only text that the current culture rejects reaches this invariant retry.
                        result = Convert.ToInt16(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        // This is logged only after both cultures fail. Null input and
                        // out-of-range values never reach it.
                        Debug.Log("oValue : " + oValue);
                        result = nDefault;
                        return false;
                    }
                }
            }
            else {
                result = nDefault;
                return false;
            }
        }

        /// <summary>
        /// Try to convert an object data into Int32 type.
        /// <para>
        /// <seealso cref="Convert.ToInt32(object)"/>
        /// </para>
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to 0.</param>
        /// <param name="nDefault">The Int32 number wanted in case of conversion failure.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToInt32(object oValue, out Int32 result, Int32 nDefault = 0) {
            // Same contract as ToInt16: out-of-range values throw instead of returning false.
            if (oValue != null) {
                try {
                    result = Convert.ToInt32(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToInt32(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = nDefault;
                        return false;
                    }
                }
            }
            else {
                result = nDefault;
                return false;
            }
        }

        /// <summary>
        /// Try to convert an object data into Int64 type.
        /// <para>
        /// <seealso cref="Convert.ToInt64(object)"/>
        /// </para>
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to 0.</param>
        /// <param name="nDefault">The Int64 number wanted in case of conversion failure.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToLong(object oValue, out Int64 result, Int64 nDefault = 0) {
            // Same contract as ToInt16: out-of-range values throw instead of returning false.
            if (oValue != null) {
                try {
                    result = Convert.ToInt64(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToInt64(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = nDefault;
                        return false;
                    }
                }
            }
            else {
                result = nDefault;
                return false;
            }
        }

        /// <summary>
        /// Try to convert an object data into UInt32 type.
        /// <para>
        /// <seealso cref="Convert.ToUInt32(object)"/>
        /// </para>
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to 0.</param>
        /// <param name="nDefault">The UInt32 number wanted in case of conversion failure.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToUInt32(object oValue, out UInt32 result, UInt32 nDefault = 0) {
            // Same contract as ToInt16. A negative value such as -1 throws OverflowException
            // rather than returning false.
            if (oValue != null) {
                try {
                    result = Convert.ToUInt32(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToUInt32(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = nDefault;
                        return false;
                    }
                }
            }
            else {
                result = nDefault;
                return false;
            }
        }

        /// <summary>
        /// Try to convert an object data into Float type.
        /// <para>
        /// <seealso cref="Convert.ToSingle(object)"/>
        /// </para>
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to 0.f.</param>
        /// <param name="fDefault">The Float number wanted in case of conversion failure.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToFloat(object oValue, out Single result, float fDefault = 0) {
            // Same two-pass culture order as the integer versions. An object that is not
            // IConvertible throws InvalidCastException.
            if (oValue != null) {
                try {
                    result = Convert.ToSingle(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToSingle(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = fDefault;
                        return false;
                    }
                }
            }
            else {
                result = fDefault;
                return false;
            }
        }

        /// <summary>
        /// Try to convert an object data into Double type.
        /// <para>
        /// <seealso cref="Convert.ToDouble(object)"/>
        /// </para>
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to 0.0</param>
        /// <param name="fDefault">The Double wanted in case of conversion failure.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToDouble(object oValue, out Double result, double fDefault = 0) {
            // Same two-pass culture order. Only FormatException is turned into a false result.
            if (oValue != null) {
                try {
                    result = Convert.ToDouble(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToDouble(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = fDefault;
                        return false;
                    }
                }
            }
            else {
                result = fDefault;
                return false;
            }
        }

        /// <summary>
        /// Try to convert an object data into Double type. It will first try to convert it from a double number
        /// and if it fails, it will try to convert it from an int number.
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to 0.0</param>
        /// <param name="fDefault">The Double wanted in case of conversion failure.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToDoubleFromNumberOrInt(object oValue, out Double result, double fDefault = 0) {
            // The inner calls get 0 as their default, so fDefault is applied only when both passes
            // fail. The Int32 pass runs only after the double pass has returned false, and each
            // failed pass logs its own line.
            if (ToDouble(oValue, out result, 0)) return true;
            if (ToInt32(oValue, out Int32 n, 0)) {
                result = n;
                return true;
            }
            else {
                result = fDefault;
                return false;
            }
        }

        /// <summary>
        /// The out overload already sets fDefault on failure, so both branches return the same
        /// value. For example, "abc" with fDefault 5 returns 5.
        /// </summary>
        public static Double ToDoubleFromNumberOrInt(object oValue, double fDefault = 0) {
            if (ToDoubleFromNumberOrInt(oValue, out double result, fDefault)) return result;
            else return fDefault;
        }

        /// <summary>
        /// Try to convert an object data into Boolean type.
        /// <para>
        /// <seealso cref="Convert.ToBoolean(object)"/>
        /// </para>
        /// </summary>
        /// 
        /// <param name="oValue">Object to convert</param>
        /// <param name="result">If conversion succeeded, it's filled with the conversion answer. Else, it's init to False.</param>
        /// <returns>True if conversion succeeded, False if otherwise</returns>
        public static Boolean ToBool(object oValue, out Boolean result, bool bDefault = false) {
            // Strings must read as "True" or "False" in any case, and numbers give false only for
            // zero. Neither depends on culture, so the second pass rarely changes the outcome.
            if (oValue != null) {
                try {
                    result = Convert.ToBoolean(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToBoolean(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = bDefault;
                        return false;
                    }
                }
            }
            else {
                result = bDefault;
                return false;
            }
        }

        /// <summary>
        /// Unlike the other methods, there is no invariant retry and no log. A string must be
        /// exactly one character long, otherwise it gives cDefault, so "ab" returns false.
        /// </summary>
        public static Boolean ToChar(object oValue, out Char result, Char cDefault = '\0') {
            if (oValue != null) {
                try {
                    result = Convert.ToChar(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    result = cDefault;
                    return false;
                }
            }
            else {
                result = cDefault;
                return false;
            }
        }

        /// <summary>
        /// This never fails for non-null input, because any object converts through its own
        /// ToString(). False means only that oValue was null.
        /// </summary>
        public static Boolean ToString(object oValue, out String result, String sDefault = null) {
            if (oValue != null) {
                result = oValue.ToString();
                return true;
            }
            else {
                result = sDefault;
                return false;
            }
        }

        #endregion

        #region __ Complex __
        /// <summary>
        /// The default parameter is DateTime.MinValue, the value new DateTime() produces. An
        /// ambiguous day/month string follows the current culture's field order and is never
        /// re-read with invariant rules.
        /// </summary>
        public static Boolean ToDateTime(object oValue, out DateTime result, DateTime dDefault = new DateTime()) {
            if (oValue != null) {
                try {
                    result = Convert.ToDateTime(oValue);
                    return true;
                }
                catch (System.FormatException) {
                    try {
                        result = Convert.ToDateTime(oValue, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (System.FormatException) {
                        Debug.Log("oValue : " + oValue);
                        result = dDefault;
                        return false;
                    }
                }
            }
            else {
                result = dDefault;
                return false;
            }
        }
        #endregion
    }
}
