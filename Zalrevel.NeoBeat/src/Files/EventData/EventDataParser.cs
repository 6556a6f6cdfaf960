/*
 * Decodes event data, a run of records each made of a length byte, a type byte and a payload of
 * that length, into pairs of display name and value text. Parse walks the records and ParseValue
 * turns one payload into text by its type. EventDataFlipper reuses ParseValue in its own copy of
 * this walk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public static class EventDataParser
	{
		public const string EventDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

		public static List<KeyValuePair<string, string>> Parse(byte[] byteContent)
		{
			List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
			int currentIndex = 0;
			// Stops once fewer than two bytes remain, so a trailing lone byte is ignored; a
			// payload that fails to parse is dropped and the walk carries on past it.
			while (currentIndex + 1 < byteContent.Length)
			{
				if (Enum.IsDefined(typeof(EventDataType), (int)byteContent[currentIndex + 1]))
				{
					EventDataType eventDataType = (EventDataType)byteContent[currentIndex + 1];
					var length = byteContent[currentIndex];
					var name = EventDataNames.GetName(eventDataType);
					try
					{
						var value = ParseValue(eventDataType, length, currentIndex + 2, byteContent);
						ret.Add(new KeyValuePair<string, string>(name, value));
					}
					catch (Exception)
					{
						// ignore
					}

					// A zero length byte still advances by two, so the loop always moves forward.
					currentIndex += 2 + length;
				}
				else
				{
					// Skip if unknown data
					currentIndex += 2 + byteContent[currentIndex];
				}
			}

			return ret;
		}

		public static string ParseValue(EventDataType type, byte length, int offset, byte[] byteContent)
		{
			switch (type)
			{
				case EventDataType.EPISODE_START_DATE_AND_TIME:
					uint timestamp = BitConverter.ToUInt32(byteContent, offset);
					DateTime dateTime = TimestampParser.UnixEpoch;
					dateTime = dateTime.AddSeconds(timestamp);
					dateTime = dateTime.ToUniversalTime();
					return dateTime.ToString(EventDateTimeFormat, CultureInfo.InvariantCulture);
				case EventDataType.DEVICE_IDENTIFIER:
					return Encoding.UTF8.GetString(byteContent, offset, length);
				case EventDataType.SOFTWARE_VERSION:
					// The four payload bytes are printed last to first, so bytes 3, 0, 1, 1 read
					// as 1.1.0.3.
					return string.Format("{0}.{1}.{2}.{3}", byteContent[offset + 3], byteContent[offset + 2], byteContent[offset + 1], byteContent[offset + 0]);
				case EventDataType.POST_RESULT:
					// Two bytes, the second first, each printed in decimal: bytes 2, 1 give 0x12.
					return string.Format("0x{0:0}{1:0}", byteContent[offset + 1], byteContent[offset + 0]);
				case EventDataType.BATTERY_VOLTAGE_AT_START_OF_EPISODE:
					ushort batteryVoltage = BitConverter.ToUInt16(byteContent, offset);
					return "" + batteryVoltage;
				case EventDataType.BLE_COMM_STATUS:
					return byteContent[offset].ToString();
				case EventDataType.ECG_RATE:
					ushort ecgRate = BitConverter.ToUInt16(byteContent, offset);
					return "" + ecgRate;
				case EventDataType.TIMEOUT:
					ushort timeout = BitConverter.ToUInt16(byteContent, offset);
					return "" + timeout;
				default:
					// Other types show the type and the payload read as UTF-8 text.
					return string.Format("Unknown data type {0}, stringValue: {1}", type, Encoding.UTF8.GetString(byteContent, offset, length));
			}
		}
	}
}
