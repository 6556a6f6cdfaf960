/*
 * Holds one recorded episode as a SQLite row keyed by Id, and builds it from a device Episode. The
 * converting constructor copies the file-info values, stores the four raw data blocks as Base64
 * strings, and parses the event data into key/value pairs that fill firmware, POST result, battery
 * voltage, live streaming and inactivity. It then parses the parameter data using the firmware
 * version just set, so SetFirmwareVersion has to run before that parse, and computes minimum,
 * maximum and mean heart rate. Each setter and heart-rate helper catches its own exceptions and
 * stores a fallback, so a missing or malformed event entry does not stop construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Files.EventData;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;
using NeoBeat.DependencyServices;
using Xamarin.Forms;
using SQLite;
using Zalrevel.BLE;

namespace NeoBeat.Models.Db
{
    public class DbEpisode
    {
        /// <summary>
        /// Restore looks episodes up by this key and skips any Id already present.
        /// </summary>
        [PrimaryKey] public string Id { get; set; }

        public long TimeStamp { get; set; }

        public long FileSize { get; set; }

        public int ECGSampleFrequency { get; set; }

        public int AccelerometerSampleFrequency { get; set; }

        public string ECGDataContentBase64 { get; set; }

        public string AccelerometerDataContentBase64 { get; set; }

        public string ParameterDataContentBase64 { get; set; }

        public string EventDataContentBase64 { get; set; }

        public int EpisodeLength { get; set; }

        public int PatientTime { get; set; }

        public bool IsUploaded { get; set; }

        public string NeoBeatSerialNo { get; set; }

        public string Firmware { get; set; }

        public string TimeZone { get; set; }

        public string NeoBeatAlias { get; set; }

        public int UtcOffset { get; set; }

        public int EpisodeType { get; set; }

        public string EpisodeId { get; set; }

        public int PostResult { get; set; }

        public int BatteryVoltage { get; set; }

        public bool LiveStreaming { get; set; }

        public int Inactivity { get; set; }

        public int HeartRateMin { get; set; }

        public int HeartRateMax { get; set; }

        public int HeartRateMean { get; set; }

        /// <summary>
        /// Used when rows are created from storage or from the JSON backup, where all properties
        /// are then set individually.
        /// </summary>
        public DbEpisode()
        {
        }

        public DbEpisode(Episode episode, Version version)
        {
            // Combines recording timestamp and device serial, e.g. timestamp 1000 and serial "A1"
            // give "1000_A1", so the same recording from the same device always maps to the same
            // row.
            Id = string.Format("{0}_{1}", episode.FileInfo.TimeStamp, episode.NeoBeatSerialNo);
            TimeStamp = episode.FileInfo.TimeStamp;
            FileSize = episode.FileInfo.FileSize;
            ECGSampleFrequency = episode.FileInfo.ECGSampleFrequency;
            AccelerometerSampleFrequency = episode.FileInfo.AccelerometerSampleFrequency;
            ECGDataContentBase64 = Convert.ToBase64String(episode.ECGData);
            AccelerometerDataContentBase64 = Convert.ToBase64String(episode.AccelerometerData);
            ParameterDataContentBase64 = Convert.ToBase64String(episode.ParameterData);
            EventDataContentBase64 = Convert.ToBase64String(episode.EventData);
            List<KeyValuePair<string, string>> eventData = EventDataParser.Parse(episode.EventData);
            SetFirmwareVersion(version, eventData);
            SetPostResult(eventData);
            SetBatteryVoltage(eventData);
            SetLiveStreaming(eventData);
            SetInactivity(eventData);
            List<HeartRateParametrized> paramList = ParameterizedDataParser.Parse(episode.ParameterData, new Version(Firmware));
            HeartRateMin = GetHeartRateMin(paramList);
            HeartRateMax = GetHeartRateMax(paramList);
            HeartRateMean = GetHeartRateMean(paramList);
            EpisodeLength = episode.FileInfo.EpisodeLength;
            PatientTime = episode.FileInfo.PatientTime;
            NeoBeatSerialNo = episode.NeoBeatSerialNo;
            NeoBeatAlias = episode.NeoBeatAlias;
            // Time zone and offset describe the phone when the row is built, not necessarily when
            // the episode was recorded.
            TimeZone = DependencyService.Get<ITimeZoneProvider>().GetLocalIanaTimezoneName();
            // Offset in whole minutes, e.g. UTC+05:30 gives 330.
            UtcOffset = (int) TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            EpisodeType = 0;
        }

        void SetFirmwareVersion(Version version, List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                const EventDataType fwVersionType = EventDataType.SOFTWARE_VERSION;
                var fwDataName = EventDataNames.GetName(fwVersionType);

                Firmware = eventData.First(ed => ed.Key == fwDataName).Value;
            }
            catch (Exception e)
            {
                Firmware = (version != null) ? version.ToString() : "0.0.0.0";
                Log.Error("Exception error: " + e.Message, e, "DBE01");
            }
        }

        void SetLiveStreaming(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                string liveStreamingData = EventDataNames.GetName(EventDataType.BLE_COMM_STATUS);

                // Find returns a default pair when the key is absent, so value is null there.
                string value = eventData.Find(ed => ed.Key == liveStreamingData).Value;

                // Every value other than "0", including null from a missing entry, sets
                // LiveStreaming to true.
                LiveStreaming = (value == "0") ? false : true;
            }
            catch (Exception e)
            {
                LiveStreaming = false;
                Log.Error("Exception error: " + e.Message, e, "DBE02");
            }
        }

        void SetPostResult(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                const EventDataType postResultType = EventDataType.POST_RESULT;
                var postResultDataName = EventDataNames.GetName(postResultType);

                var value = eventData.First(ed => ed.Key == postResultDataName).Value;

                // The value is read as hexadecimal, e.g. "1F" gives 31; a missing or non-hex value
                // leads to -1.
                PostResult = Convert.ToInt32(value, 16);
            }
            catch (Exception e)
            {
                PostResult = -1;
                Log.Error("Exception error: " + e.Message, e, "DBE03");
            }
        }

        void SetBatteryVoltage(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                int value = -1;

                EventDataType batteryVoltageType = EventDataType.BATTERY_VOLTAGE_AT_START_OF_EPISODE;

                var batteryVoltageData = EventDataNames.GetName(batteryVoltageType);

                // First throws when the entry is absent and TryParse fails on non-integers, so
                // both cases end with -1.
                var containsValue = int.TryParse(eventData.First(ed => ed.Key == batteryVoltageData).Value, out value);

                if (containsValue)
                {
                    BatteryVoltage = value;
                }
                else
                {
                    BatteryVoltage = -1;
                }
            }
            catch (Exception e)
            {
                BatteryVoltage = -1;
                Log.Error("Exception error: " + e.Message, e, "DBE04");
            }
        }

        void SetInactivity(List<KeyValuePair<string, string>> eventData)
        {
            try
            {
                const EventDataType inactivityType = EventDataType.TIMEOUT;

                var inactivityData = EventDataNames.GetName(inactivityType);

                int temp = -1;

                // A missing entry gives null, which fails TryParse and stores 0; -1 is left only
                // for exceptions thrown before that.
                string inactivityValue = eventData.Find(ed => ed.Key == inactivityData).Value;

                if (int.TryParse(inactivityValue, out temp))
                {
                    Inactivity = temp;
                }
                else
                {
                    Inactivity = 0;
                }
            }
            catch (Exception e)
            {
                Inactivity = -1;
                Log.Error("Exception error: " + e.Message, e, "DBE05");
            }
        }

        int GetHeartRateMax(List<HeartRateParametrized> list)
        {
            try
            {
                if (list.Count > 0)
                {
                    // Zero readings are filtered out; if no positive reading remains, Max throws
                    // on the empty sequence and the catch returns 0, so 0 means no valid heart
                    // rate.
                    ushort maxHR = list.FindAll(hr => hr.HeartRate > 0).Max(hr => hr.HeartRate);

                    if (maxHR > 0)
                    {
                        return maxHR;
                    }
                    return 0;
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        int GetHeartRateMin(List<HeartRateParametrized> list)
        {
            try
            {
                if (list.Count > 0)
                {
                    // Same filtering as the maximum, e.g. readings 0, 62 and 80 give 62.
                    ushort minimumHR = list.FindAll(hr => hr.HeartRate > 0).Min(hr => hr.HeartRate);

                    if (minimumHR > 0)
                    {
                        return minimumHR;
                    }
                    return 0;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        int GetHeartRateMean(List<HeartRateParametrized> list)
        {
            try
            {
                if (list.Count > 0)
                {
                    // The average is truncated, e.g. readings 60 and 61 average 60.5 and store 60;
                    // with no positive readings Average throws and 0 is returned.
                    double avgHR = list.FindAll(hr => hr.HeartRate > 0).Average(hr => hr.HeartRate);

                    if (avgHR > 0)
                    {
                        return (int)avgHR;
                    }
                    return 0;
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public override string ToString()
        {
            // Includes only timing and size fields, not data contents or identity.
            return "\n\tTimestamp: " + TimeStamp + "\n\tFileSize: " + FileSize + "\n\t" +
                   "ECGSampleFrequency: " + ECGSampleFrequency + "\n\tAccelerometerSampleFrequency: " + AccelerometerSampleFrequency + "\n\t" +
                   "EpisodeLength: " + EpisodeLength + "\n\tPatientTime: " + PatientTime;
        }
    }
}
