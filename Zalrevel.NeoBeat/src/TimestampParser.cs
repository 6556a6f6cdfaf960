using System;

namespace Zalrevel.NeoBeat
{
    public class TimestampParser
    {
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts a seconds offset since 1. jan 1970 00:00 UTC to a local time zone datetime object.
        /// </summary>
        /// <param name="timeStamp">Offset in seconds since 1. jan 1970 00:00 UTC.</param>
        /// <param name="utcOffsetMinutes">Local time zone offset in minutes. Used to convert to local time zone.</param>
        /// <returns>A <seealso cref="DateTimeKind.Unspecified"/> datetime object representing the seconds offset in the specified local time zone.</returns>
        public static DateTime GetDateWithOffsetFromTimeStamp(uint timeStamp, int utcOffsetMinutes)
        {
            // Adds to a UTC epoch, so the result has Kind Utc before the offset is applied.
            var offsetUTCTime = UnixEpoch.AddSeconds(timeStamp);
            return GetDateWithOffset(offsetUTCTime, utcOffsetMinutes);
        }

        /// <summary>
        /// Converts a UTC date time to a local time zone datetime object.
        /// </summary>
        /// <param name="utcDate">A UTC date time object to convert.</param>
        /// <param name="utcOffsetMinutes">Local time zone offset in minutes. Used to convert to local time zone.</param>
        /// <returns>A <seealso cref="DateTimeKind.Unspecified"/> datetime object representing the given UTC date converted to the specified local time zone.</returns>
        public static DateTime GetDateWithOffset(DateTime utcDate, int utcOffsetMinutes)
        {
            // The offset is added as is, with no daylight-saving rules; for example +60 turns
            // 12:00 UTC into 13:00.
            return DateTime.SpecifyKind(utcDate.AddMinutes(utcOffsetMinutes), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Converts a local time zone date time to a UTC time stamp counted from 1. jan 1970.
        /// </summary>
        /// <param name="date">A local time zone datetime object.</param>
        /// <returns>The <paramref name="date"/> converted to UTC date time and subtracted from 1. jan 1970. Represented in seconds.</returns>
        public static uint GetTimestampFromDateTime(DateTime date)
        {
            // An Unspecified date is treated as local by ToUniversalTime. Dates before 1970 give
            // negative seconds, and the cast to uint wraps them.
            return ((uint)(date.ToUniversalTime() - UnixEpoch).TotalSeconds);
        }
    }
}
