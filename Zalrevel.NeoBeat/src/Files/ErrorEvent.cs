/*
 * Decodes one device error-log entry and renders it as text. The constructor reads the event id
 * from byte 0, a uint timestamp from bytes 4 to 7 and the error state from byte 8, leaving bytes 1
 * to 3 unread. ToString pairs the timestamp, shown in local time, with the message
 * GetMessageForEventId picks for the id.
 */
using System;
using Zalrevel.NeoBeat.Files.EventData;

namespace Zalrevel.NeoBeat.Files
{
	public class ErrorEvent
	{
		public ErrorEvent(byte[] response)
		{
			EventId = (EventId) response[0];
			TimeStamp = BitConverter.ToUInt32(response, 4);
			ErrorState = (ErrorState) response[8];
		}

		public EventId EventId { get; set; }
		public uint TimeStamp { get; set; }
		public ErrorState ErrorState { get; set; }

		public override string ToString()
		{
			// For an empty log only the message is returned, without a timestamp line.
			if (EventId == EventId.EmptyLog)
			{
				return GetMessageForEventId();
			}
			string message = "Timestamp: {0}\nError: {1}";
			// The timestamp is converted with an offset of 0 and then shifted to local time before
			// formatting.
			var date = TimestampParser.GetDateWithOffsetFromTimeStamp(TimeStamp, 0);
			date = date.ToLocalTime();

			return string.Format(message, date.ToString("yyyy-MM-dd HH\\:mm\\:ss"), GetMessageForEventId());
		}

		string GetMessageForEventId()
		{
			switch (EventId)
			{

                case EventId.AccMeterComError:
                    return "Accmeter communication error (0x01)";
                case EventId.LightSensorComError:
					return "Light sensor communication error (0x02)";
				case EventId.LedDriverComError:
					return "LED driver communication error (0x03)";
				case EventId.PostError:
					return "POST error (0x04)";
				case EventId.ResetDueToAppError:
					return "Reset due to application error (0x05)";
				case EventId.ResetDueToWatchDogTimeout:
					return "Reset due to watchdog timeout (0x06)";
				case EventId.ResetDueToHardfault:
					return "Reset due to hardfault (0x07)";
				case EventId.LowBatteryError:
					return "Low battery (0x08)";
				case EventId.EmptyBatteryError:
					return "Empty battery (0x0A)";
				case EventId.EcgAnalogRailingError:
					return "ECG analog railing error (0x0B)";
                case EventId.EmptyLog:
                    return "Error log is empty";
                // Any id without its own case gives N/A.
                default:
					return "N/A";

			}
		}
	}
}
