/*
 * Builds an episode summary from a raw event-data block. EventDataParser.Parse walks the records
 * into name and value strings, and each name is mapped back to an EventDataType. Each recognised
 * type then fills one property by parsing its string. Types that are absent leave their property
 * at its default of null, 0 or false.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public class EventData
	{
		public DateTime? Start { get; set; }
		public string DeviceIdentifier { get; set; }
		public Version SoftwareVersion { get; set; }
		public string PostResult { get; set; }
		public int BatteryVoltageAtStartOfEpisode { get; set; }
		public bool LiveStreaming { get; set; }
		public int Timeout { get; set; }
		public int ECGRate { get; set; }

		public EventData(byte[] byteContent)
		{
			// ToDictionary throws on duplicate types, including two unrecognised names that both
			// map to UNKNOWN.
			var values = EventDataParser.Parse(byteContent)
				.ToDictionary(pair => EventDataNames.GetEventDataType(pair.Key), pair => pair.Value);

			if (values.TryGetValue(EventDataType.EPISODE_START_DATE_AND_TIME, out var startDate))
			{
				try
				{
					// The format matches EventDataParser.EventDateTimeFormat, which ParseValue
					// uses to print the timestamp, so changing one alone makes every Start null.
					// The parsed value has Kind Unspecified, although ParseValue formats a UTC
					// time.
					Start = DateTime.ParseExact(startDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
				}
				catch (Exception)
				{
					Start = null;
					// ignore
				}
				
			}
			if (values.TryGetValue(EventDataType.DEVICE_IDENTIFIER, out var deviceIdentifier))
			{
				DeviceIdentifier = deviceIdentifier;
			}
			// Version.Parse, int.Parse and the other parses below are not guarded and throw on
			// malformed values.
			if (values.TryGetValue(EventDataType.SOFTWARE_VERSION, out var version))
			{
				SoftwareVersion = Version.Parse(version);
			}
			if (values.TryGetValue(EventDataType.POST_RESULT, out var postResult))
			{
				PostResult = postResult;
			}
			if (values.TryGetValue(EventDataType.BATTERY_VOLTAGE_AT_START_OF_EPISODE, out var battery))
			{
				BatteryVoltageAtStartOfEpisode = int.Parse(battery);
			}
			if (values.TryGetValue(EventDataType.BLE_COMM_STATUS, out var liveStreaming))
			{
				// Only the exact string "1" counts. ParseValue prints the status byte in decimal,
				// so any other byte value, such as 2, gives false.
				LiveStreaming = (liveStreaming == "1");
			}
			if (values.TryGetValue(EventDataType.ECG_RATE, out var ecgRate))
			{
				ECGRate = int.Parse(ecgRate);
			}
			if (values.TryGetValue(EventDataType.TIMEOUT, out var timeout))
			{
				Timeout = int.Parse(timeout);
			}
		}
	}
}
