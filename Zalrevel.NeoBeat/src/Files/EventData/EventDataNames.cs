/*
 * Maps event data types to their display names and back. Parse uses these names as keys, and
 * EventDataFlipper finds the firmware version entry by its name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public static class EventDataNames
	{
		private static readonly Dictionary<EventDataType, string> TypeNames = new Dictionary<EventDataType, string>()
		{
			{EventDataType.EPISODE_START_DATE_AND_TIME, "Episode start"},
			{EventDataType.DEVICE_IDENTIFIER, "Device identifier"},
			{EventDataType.SOFTWARE_VERSION, "Firmware version"},
			{EventDataType.POST_RESULT, "POST result"},
			{EventDataType.BATTERY_VOLTAGE_AT_START_OF_EPISODE, "Battery voltage (at start of episode)"},
			{EventDataType.BLE_COMM_STATUS, "Live streaming"},
			{EventDataType.TIMEOUT, "Episode timeout"},
			{EventDataType.ECG_RATE, "ECG rate"},
		};

		/// <summary>
		/// Built once from TypeNames, so display names must stay unique or ToDictionary throws
		/// during type initialization.
		/// </summary>
		private static readonly Dictionary<string, EventDataType> NameTypes = TypeNames.ToDictionary(v => v.Value, v => v.Key);

		public static string GetName(EventDataType type)
		{
			if (TypeNames.TryGetValue(type, out var ret))
			{
				return ret;
			}
			// Types without a name still get a readable key built from the enum value.
			return "Unknown type: " + type.ToString();
		}

		public static EventDataType GetEventDataType(string eventDataTypeName)
		{
			if (NameTypes.TryGetValue(eventDataTypeName, out var ret))
			{
				return ret;
			}
			// Names not in the table map to UNKNOWN instead of throwing.
			return EventDataType.UNKNOWN;
		}

		public static int EventNameCount
		{
			get { return TypeNames.Count; }
		}
	}
}
