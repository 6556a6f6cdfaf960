using System;
using NeoBeat.DependencyServices;

namespace NeoBeat.Droid.DependencyService
{
    public class TimeZoneProvider : ITimeZoneProvider
    {
        /// <summary>
        /// This returns the standard name of the current zone, which can differ from an IANA
        /// identifier.
        /// </summary>
        public String GetLocalIanaTimezoneName()
        {
            return TimeZone.CurrentTimeZone.StandardName;
        }
    }
}
