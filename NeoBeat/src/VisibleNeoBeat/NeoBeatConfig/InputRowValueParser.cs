/*
 * Turns a text entry into the numeric value a config command expects, returning a boxed ushort,
 * byte, float or uint, or null. Text that fails a double parse is rejected first. The rest is
 * normalized: trimmed, runs of spaces removed, commas turned into dots, and a trailing dot
 * dropped. The command id then picks the target type, and the integer types drop any fraction
 * rather than round it.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Zalrevel.NeoBeat.Commands;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig {
    public static class InputRowValueParser {
        public static object ParseValue(int commandId, string textValue) {

            // Uses NumberStyles.Any with the invariant format and discards the parsed number; this
            // only gates which text goes on to the cleanup steps below.
            if (!double.TryParse(textValue,
                NumberStyles.Any,
                NumberFormatInfo.InvariantInfo,
                out _)) {
                return null;
            }

            textValue = textValue.Trim();

            // Remove excessive spaces inside the string value
            if (textValue.Contains(" ")) {
                // Only runs of two or more spaces are deleted, so "1  5" becomes "15", while a
                // single space stays in place.
                textValue = Regex.Replace(textValue, " {2,}", "");
            }

            // Fix ',' into '.'
            if (textValue.Contains(",")) {
                // Lets a comma decimal such as "2,5" parse as 2.5 under the invariant format used
                // below.
                textValue = textValue.Replace(",", ".");
            }

            // If the number ends with a '.', remove it
            if (textValue.EndsWith(".", StringComparison.InvariantCultureIgnoreCase)) {
                // For example "12." becomes "12".
                textValue = textValue.Remove(textValue.Length - 1);
            }

            // The type checks run in this order, and an id that matches none of them falls through
            // to null.
            if (IsUshort(commandId)) {
                // For example "3.9" becomes "3", so the value is truncated, not rounded.
                textValue = RemoveDecimals(textValue);

                return ushort.Parse(textValue, CultureInfo.InvariantCulture.NumberFormat);
            }

            if (IsByte(commandId)) {
                textValue = RemoveDecimals(textValue);

                return byte.Parse(textValue, CultureInfo.InvariantCulture.NumberFormat);
            }

            if (IsFloat(commandId)) {
                // The float commands are the only ones that keep the fractional part.
                return float.Parse(textValue, CultureInfo.InvariantCulture.NumberFormat);
            }

            if (IsUint(commandId)) {
                textValue = RemoveDecimals(textValue);

                return uint.Parse(textValue, CultureInfo.InvariantCulture.NumberFormat);
            }

            return null;
        }

        /// <summary>
        /// Cuts the text from the first dot onward, so "10.75" gives "10"; text without a dot is
        /// returned unchanged.
        /// </summary>
        private static string RemoveDecimals(string textValue) {
            if (textValue.Contains(".")) {
                int index = textValue.IndexOf(".");
                textValue = textValue.Remove(index, textValue.Length - index);
            }

            return textValue;
        }

        private static bool IsUint(int commandId) {
            return commandId == ConfigCommands.SetDeepSleepLightTreshold.CommandId
                || commandId == ConfigCommands.SetDeepSleepWakeLightTreshold.CommandId;
        }

        private static bool IsFloat(int commandId) {
            return commandId == ConfigCommands.SetECGAmplitudeSensitivity.CommandId
                || commandId == ConfigCommands.SetECGAccelerationSensitivity.CommandId;
        }

        private static bool IsByte(int commandId) {
            return commandId == ConfigCommands.SetHeartRateDisplayUpdateInterval.CommandId
                || commandId == ConfigCommands.SetHeartRateAverageBufferLength.CommandId
                || commandId == ConfigCommands.SetMaxLEDIntensityLevel.CommandId;
        }

        private static bool IsUshort(int commandId) {
            return commandId == ConfigCommands.SetMinimumKeepEpisodeFileTime.CommandId
                || commandId == ConfigCommands.SetInactivityTimeBeforeEndOfEpisodeFirstPatient.CommandId
                || commandId == ConfigCommands.SetInactivityTimeBeforeEndOfEpisodeAnyPatient.CommandId
                || commandId == ConfigCommands.SetLowBatteryVoltageTreshold.CommandId
                || commandId == ConfigCommands.SetCriticalBatteryVoltageTreshold.CommandId
                || commandId == ConfigCommands.SetMotionActivateTreshold.CommandId;
        }
    }
}
