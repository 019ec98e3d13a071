using System;

namespace ExternalTools.Common.Utils
{
    /// <summary>
    /// Timestamps are milliseconds since the Unix epoch, in UTC.
    /// </summary>
    public static class UtilsDateFormat
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A local or unspecified date is taken as local time and converted to UTC first.
        /// </summary>
        public static long GetTimestampFromUnixEpoch(DateTime date)
        {
            return (long)(date.ToUniversalTime() - UnixEpoch).TotalMilliseconds;
        }

        /// <summary>
        /// The UTC date of a timestamp (Kind Utc).
        /// </summary>
        public static DateTime GetDateTimeFromUTCTimeStamp(long nTimestamp)
        {
            return UnixEpoch.AddMilliseconds(nTimestamp);
        }
    }
}
