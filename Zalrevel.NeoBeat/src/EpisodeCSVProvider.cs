/*
 * Builds an episode CSV text from two device byte arrays. Event data is parsed into name/value
 * pairs, and header rows at time 00000.000 are appended from them in a fixed order: start time,
 * serial number, firmware, POST result, battery voltage, live streaming, ECG rate, optional
 * episode ID and a clinical-use flag. The firmware string found in the header then selects how the
 * parameter bytes are split into heart-rate records, each written as one timestamped data row.
 * Each header step catches its own errors and logs to the console, so a missing value drops only
 * its row.
 */
using Zalrevel.NeoBeat.Files.EventData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalrevel.NeoBeat
{
    public static class EpisodeCSVProvider
    {
        public static string FileNamePrefix = "NEOB";
        public static string DateTimeFormat = @"yyyy-MM-dd HH\:mm\:ss";
        public static string FileNameDateFormat = @"yyyy-MM-dd";
        public static string FileNameTimeFormat = @"HHmmss";

        /// <summary>
        /// AppendFirmware must run before AppendParameterData, which needs its returned firmware
        /// text to pick the record layout. The clinical-use row is written outside any try, so it
        /// appears even when every earlier row was skipped; episodeType 1 gives Yes and any other
        /// number gives No.
        /// </summary>
        public static StringBuilder GetCSV(byte[] eventData, byte[] parameterData, string episodeId = null, int episodeType = 0, string alias = null)
        {
            List<KeyValuePair<string, string>> eventDataParsed = EventDataParser.Parse(eventData);

            var stringBuilder = new StringBuilder();
            AppendTimestamp(eventDataParsed, stringBuilder);
            AppendSerialNumberAndAlias(alias, eventDataParsed, stringBuilder);
            var firmware = AppendFirmware(eventDataParsed, stringBuilder);
            AppendPostResult(eventDataParsed, stringBuilder);
            AppendBatteryVoltage(eventDataParsed, stringBuilder);
            AppendLiveStreaming(eventDataParsed, stringBuilder);
            AppendEcgRate(episodeId, eventDataParsed, stringBuilder);

            string isClinicalSession = episodeType == 1 ? "Yes" : "No";
            stringBuilder.AppendLine($"00000.000,S,1014,Clinical use,{isClinicalSession}");
            AppendParameterData(parameterData, stringBuilder, firmware);
            return stringBuilder;
        }

        static class CsvConstants
        {
            public const string EpisodeStart = "Episode start";
            public const string SerialNumber = "Serial number";
            public const string FirmwareVersion = "Firmware version";
            public const string PostResult = "POST result";
            public const string BatteryVoltage = "Battery voltage";
            public const string LiveStreamingPrompt = "Live streaming";
            public const string ECGRate = "ECG rate";
            public const string EpisodeId = "Episode ID";
            public const string EpisodIsClinicalSession = "Clinical use";

            public const string On = "On";
            public const string Off = "Off";
            public const string Yes = "Yes";
            public const string No = "No";
        }

        static void AppendTimestamp(List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string timestampKey = EventDataNames.GetName(EventDataType.EPISODE_START_DATE_AND_TIME);
                // First throws when no pair has this key; the catch below then skips the row, and
                // the remaining rows are still appended.
                string timestamp = events.First(ed => ed.Key == timestampKey).Value;
                // Example: 00000.000,S,1001,Episode start, 2016-04-13 16:53:39
                string csvRow = "00000.000,S,1001,Episode start,";
                // DateTime.Parse uses the current culture; a value without a zone is treated by
                // ToLocalTime as UTC and shifted to the machine's local time.
                DateTime date = DateTime.Parse(timestamp);
                date = date.ToLocalTime();
                // The escaped colons in DateTimeFormat keep ':' in the output whatever time
                // separator the current culture uses.
                csvRow += date.ToString(DateTimeFormat);
                stringBuilder.AppendLine(csvRow);

            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending timestamp. Reason: {e.Message}");
            }
        }

        static void AppendSerialNumberAndAlias(string alias, List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string serialNumberKey = EventDataNames.GetName(EventDataType.DEVICE_IDENTIFIER);
                string serialNumber = events.First(ed => ed.Key == serialNumberKey).Value;
                // Example: 00000.000,S,1002,Serial number,2103239,
                string csvRow = "00000.000,S,1002,Serial number," + serialNumber;
                // The alias becomes an extra field only when non-empty, e.g. serial 2103239 with
                // alias Bed4 gives ...,Serial number,2103239,Bed4.
                if (!String.IsNullOrEmpty(alias))
                {
                    csvRow += ("," + alias);
                }
                stringBuilder.AppendLine(csvRow);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending serial number and alias. Reason: {e.Message}");
            }
        }

        static string AppendFirmware(List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string fwDataName = EventDataNames.GetName(EventDataType.SOFTWARE_VERSION);
                string fw = events.First(ed => ed.Key == fwDataName).Value;
                stringBuilder.AppendLine("00000.000,S,1003,Firmware version," + fw);
                // The raw text is returned so GetCSV can hand it to AppendParameterData; null on
                // failure means no data rows are written.
                return fw;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending firmware. Reason: {e.Message}");
                return null;
            }
        }

        static void AppendPostResult(List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string postResultDataName = EventDataNames.GetName(EventDataType.POST_RESULT);
                string postResult = events.First(ed => ed.Key == postResultDataName).Value;
                stringBuilder.AppendLine("00000.000,S,1004,POST result," + postResult);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending post result. Reason: {e.Message}");
            }
        }

        static void AppendBatteryVoltage(List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string batteryVoltageName = EventDataNames.GetName(EventDataType.BATTERY_VOLTAGE_AT_START_OF_EPISODE);
                string batteryVoltage = events.First(ed => ed.Key == batteryVoltageName).Value;
                stringBuilder.AppendLine("00000.000,S,1005,Battery voltage," + batteryVoltage);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending battery voltage. Reason: {e.Message}");
            }
        }

        static void AppendLiveStreaming(List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string liveStreamingName = EventDataNames.GetName(EventDataType.BLE_COMM_STATUS);
                string liveStreamingString = events.First(ed => ed.Key == liveStreamingName).Value;
                // Any value other than exactly "0" counts as On, so "1" and "2" both give On.
                string liveStreaming = liveStreamingString != "0" ? "On" : "Off";
                stringBuilder.AppendLine($"00000.000,S,1006,Live streaming," + liveStreaming);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending live streaming. Reason: {e.Message}");
            }
        }

        static void AppendEcgRate(string episodeId, List<KeyValuePair<string, string>> events, StringBuilder stringBuilder)
        {
            try
            {
                string ecgRateName = EventDataNames.GetName(EventDataType.ECG_RATE);
                string ecgRate = events.First(ed => ed.Key == ecgRateName).Value;
                stringBuilder.AppendLine("00000.000,S,1007,ECG rate," + ecgRate);
                // The Episode ID row sits inside the same try, so it is skipped when the ECG rate
                // is missing even if an ID was given.
                if (!string.IsNullOrEmpty(episodeId))
                {
                    stringBuilder.AppendLine("00000.000,S,1010,Episode ID," + episodeId);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed appending ECG rate. Reason: {e.Message}");
            }
        }

        static void AppendParameterData(byte[] parameterData, StringBuilder stringBuilder, string firmware)
        {
            // Without a firmware string the record layout is unknown, so no data rows are written.
            if (string.IsNullOrEmpty(firmware))
            {
                return;
            }
            // new Version throws for text that is not a dotted version, and that call is outside
            // the per-row try, so such an exception leaves GetCSV. Each parsed record becomes a
            // row like 00042.000,E,101,NeoBeat data, followed by the ten ToCsv fields.
            ParameterizedDataParser.Parse(parameterData, new Version(firmware)).ForEach((HeartRateParametrized param) =>
            {
                try
                {
                    // A failure here skips only this record; the rest are still written.
                    string timestamp = GetTimeStampFormat(param.TimeStamp);
                    stringBuilder.AppendLine(timestamp + "," + "E,101,NeoBeat data," + param.ToCsv());
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Failed appending parameter data. Reason: {e.Message}");
                }
            });
        }

        /// <summary>
        /// Left-pads the 16-bit timestamp to five digits and adds .000, e.g. 42 gives 00042.000;
        /// 65535 has five digits, so every result has the same width as the 00000.000 header rows.
        /// </summary>
        static string GetTimeStampFormat(UInt16 timeStamp)
        {
            if (timeStamp < 10)
            {
                return $"0000{timeStamp}.000";
            }
            if (timeStamp < 100)
            {
                return $"000{timeStamp}.000";
            }
            if (timeStamp < 1000)
            {
                return $"00{timeStamp}.000";
            }
            if (timeStamp < 10000)
            {
                return $"0{timeStamp}.000";
            }
            return $"{timeStamp}.000";
        }
    }
}
