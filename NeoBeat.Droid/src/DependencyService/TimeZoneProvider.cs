using System;
using NeoBeat.DependencyServices;

namespace NeoBeat.Droid.DependencyService
{
    public class TimeZoneProvider : ITimeZoneProvider
    {
        /// <summary>
        /// This returns the id of the current zone, which on Android is its IANA identifier,
        /// e.g. "Europe/Berlin".
        /// </summary>
        public String GetLocalIanaTimezoneName()
        {
            return TimeZoneInfo.Local.Id;
        }
    }
}
