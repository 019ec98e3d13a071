using System.Globalization;

namespace ExternalTools.Common.Tools
{
    public static class ParseTools
    {
        /// <summary>
        /// The integer written in sValue, or nDefault when it is not one (null included).
        /// </summary>
        public static int ParseIntSafe(string sValue, int nDefault)
        {
            return int.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int nValue) ? nValue : nDefault;
        }
    }
}
