/*
 * Static helpers that turn loosely typed values into numbers, bools, chars, strings and dates.
 * Most of them return the caller's default for null. When a text parse fails with a
 * FormatException, they retry it with the invariant culture.
 */
using System;
using System.Globalization;

namespace ExternalTools.Common.Tools
{
	public sealed class ConvertTools
	{
		/// <summary>
		/// Short convert
		/// </summary>
		public static short ToInt16(object oValue, short nDefault = 0) {
			// Only null yields the default. Overflow or invalid-cast errors from Convert are not
			// caught here.
			if (oValue == null) {
				return nDefault;
			}

			// The first attempt uses the current culture. A FormatException triggers one retry
			// with the invariant culture, and that retry can still throw.
			try {
				return Convert.ToInt16(oValue);
			} catch (FormatException) {
				UnityEngine.Debug.Log("oValue : " + oValue);
				return Convert.ToInt16(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Int convert
		/// </summary>
		public static int ToInt32(object oValue, int nDefault = 0) {
			if (oValue == null) {
				return nDefault;
			}

			try {
				return Convert.ToInt32(oValue);
			} catch (FormatException) {
				UnityEngine.Debug.Log("oValue : " + oValue);
				return Convert.ToInt32(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Long convert
		/// </summary>
		public static long ToLong(object oValue, long nDefault = 0) {
			if (oValue == null) {
				return nDefault;
			}

			try {
				return Convert.ToInt64(oValue);
			} catch (FormatException) {
				return Convert.ToInt64(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// uInt convert
		/// </summary>
		public static uint ToUInt32(object oValue, uint nDefault = 0) {
			if (oValue == null) {
				return nDefault;
			}

			try {
				return Convert.ToUInt32(oValue);
			} catch (FormatException) {
				return Convert.ToUInt32(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Float convert
		/// </summary>
		public static float ToFloat(object oValue, float fDefault = 0f) {
			if (oValue == null) {
				return fDefault;
			}

			try {
				return Convert.ToSingle(oValue);
			} catch (FormatException) {
				return Convert.ToSingle(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Double convert
		/// </summary>
		public static double ToDouble(object oValue, double fDefault = 0f) {
			if (oValue == null) {
				return fDefault;
			}

			try {
				return Convert.ToDouble(oValue);
			} catch (FormatException) {
				return Convert.ToDouble(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Bool convert
		/// </summary>
		public static bool ToBool(object oValue, bool bDefault = false) {
			if (oValue == null) {
				return bDefault;
			}

			// Tries the current culture first, then the invariant culture, then a numeric reading
			// where any non-zero integer counts as true. For example, "1" fails both bool parses,
			// but ToInt32 gives 1, so the result is true.
			try {
				return Convert.ToBoolean(oValue);
			} catch (FormatException) {
				try {
					return Convert.ToBoolean(oValue, CultureInfo.InvariantCulture);
				} catch {
					try {
						return ToInt32(oValue, 0) != 0;
					} catch {
						// Do nothing
					}
				}
			} catch {
				// Failures other than a FormatException, such as an invalid cast, skip the culture
				// retry and go straight to the numeric reading.
				try {
					return ToInt32(oValue, 0) != 0;
				} catch {
					// Do nothing
				}
			}

			// Reached only when every attempt above has thrown.
			return bDefault;
		}

		/// <summary>
		/// Char convert
		/// </summary>
		public static char ToChar(object oValue, char cDefault = '\0') {
			if (oValue == null) {
				return cDefault;
			}

			try {
				// Any failure, not just a FormatException, produces the default.
				return Convert.ToChar(oValue);
			} catch {
				// Do nothing
			}

			return cDefault;
		}

		/// <summary>
		/// String convert
		/// </summary>
		public static string ToString(object oValue, string sDefault = null) {
			if (oValue == null) {
				return sDefault;
			}
			return oValue.ToString();
		}

		/// <summary>
		/// Get date time value with safety checking
		/// </summary>
		public static DateTime ToDateTime(object oValue) {
			// Unlike the other helpers, there is no null check here, so null goes straight to
			// Convert.ToDateTime.
			try {
				return Convert.ToDateTime(oValue);
			}
			catch (FormatException) {
				return Convert.ToDateTime(oValue, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Convert dayOfWeek to mondayIdx
		/// </summary>
		public static int ToMondayIdx(DayOfWeek dayOfWeek)
        {
			// Converts Sunday-first numbering to Monday-first. Monday (1) gives 0, Saturday (6)
			// gives 5, and Sunday (0) gives (0+6)%7 = 6.
			return ((int)dayOfWeek +6) % 7;
        }
	}
}
