using System;

namespace Zalrevel.NeoBeat.Forms.Util
{
    public static class Formatter
    {
        /// <summary>
        /// Rounds to whole seconds and writes minutes:seconds, e.g. 125.4 gives "2:05".
        /// </summary>
        public static string FormatSecondsToMinutesAndSeconds(double seconds)
        {
            var total = (long)Math.Round(Math.Max(seconds, 0));
            return $"{total / 60}:{total % 60:00}";
        }
    }
}
