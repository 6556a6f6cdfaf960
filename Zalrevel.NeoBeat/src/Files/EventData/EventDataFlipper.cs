/*
 * Decides whether event data needs its multi-byte fields byte-swapped, and performs the swap.
 * Episode passes the ParseWithoutByteFlipping result to CheckIfByteFlippingIsRequired and, only
 * when that returns true, hands the raw bytes to GetRangesAndFlip. GetRangesAndFlip in turn uses
 * Flip to reverse the two bytes of each 16-bit word in fixed ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public static class EventDataFlipper
	{
		public static bool CheckIfByteFlippingIsRequired(List<KeyValuePair<string, string>> eventData, bool requiresByteFlipping)
		{
			string deviceFwName = EventDataNames.GetName(EventDataType.SOFTWARE_VERSION);

			string deviceFwVersion = null;
			foreach (var keyValuePair in eventData)
			{
				if (keyValuePair.Key == deviceFwName)
				{
					deviceFwVersion = keyValuePair.Value;
					break;
				}
			}
			if (!string.IsNullOrEmpty(deviceFwVersion))
			{
				requiresByteFlipping = new Version(deviceFwVersion) == EventDataFlipper.FlippedVersionOfFw_1_1_3_0;
			}

			return requiresByteFlipping;
		}

		public static List<KeyValuePair<string, string>> ParseWithoutByteFlipping(byte[] byteContent)
		{
			List<KeyValuePair<string, string>> ret = new List<KeyValuePair<string, string>>();
			int currentIndex = 0;
			while (currentIndex + 1 < byteContent.Length)
			{
				// Records are a length byte then a type byte; unknown types are skipped by their
				// length too, as EventDataParser.Parse does.
				if (Enum.IsDefined(typeof(EventDataType), (int)byteContent[currentIndex + 1]))
				{
					EventDataType eventDataType = (EventDataType)byteContent[currentIndex + 1];
					var length = byteContent[currentIndex];
					var name = EventDataNames.GetName(eventDataType);
					try
					{
						var value = EventDataParser.ParseValue(eventDataType, length, currentIndex + 2, byteContent);
						ret.Add(new KeyValuePair<string, string>(name, value));
					}
					catch (Exception)
					{
						// ignore
					}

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

		/// <summary>
		/// Flip ranges of values in event data because of firmware issue. If the issue exists in "new" example data, the episode has been collected with an unfixed device.
		/// </summary>
		public static byte[] GetRangesAndFlip(byte[] byteContent)
		{
			// Assumes a fixed 46-byte layout: two-byte headers at 0, 6, 32, 38 and 42, each
			// followed by a range of 4, 24, 4, 2 and 2 bytes that is word-swapped. Headers are
			// copied as is and bytes past 46 are dropped. Shorter input makes GetRange throw
			// ArgumentException.
			var original = byteContent.ToList();
			var corrected = new List<byte>();

			// Go through list
			List<byte> type = original.GetRange(0, 2);
			List<byte> rangesLogInitial = original.GetRange(2, 4);
			rangesLogInitial = Flip(rangesLogInitial.ToArray());

			List<byte> type2 = original.GetRange(6, 2);
			List<byte> rangesLog2Initial = original.GetRange(8, 24);
			rangesLog2Initial = Flip(rangesLog2Initial.ToArray());

			List<byte> type3 = original.GetRange(32, 2);
			List<byte> rangesLog3Initial = original.GetRange(34, 4);
			rangesLog3Initial = Flip(rangesLog3Initial.ToArray());

			List<byte> type4 = original.GetRange(38, 2);
			List<byte> rangesLog4Initial = original.GetRange(40, 2);
			rangesLog4Initial = Flip(rangesLog4Initial.ToArray());

			List<byte> type5 = original.GetRange(42, 2);
			List<byte> rangesLog5Initial = original.GetRange(44, 2);
			rangesLog5Initial = Flip(rangesLog5Initial.ToArray());

			corrected.AddRange(type);
			corrected.AddRange(rangesLogInitial);

			corrected.AddRange(type2);
			corrected.AddRange(rangesLog2Initial);

			corrected.AddRange(type3);
			corrected.AddRange(rangesLog3Initial);

			corrected.AddRange(type4);
			corrected.AddRange(rangesLog4Initial);

			corrected.AddRange(type5);
			corrected.AddRange(rangesLog5Initial);

			return corrected.ToArray();
		}

		public static List<byte> Flip(byte[] byteContent)
		{
			// Swaps each adjacent pair, so 0x12 0x34 0x56 0x78 becomes 0x34 0x12 0x78 0x56; every
			// caller here passes an even length.
			int i = 0;
			List<byte> ret = new List<byte>();
			for (i = 0; i < byteContent.Length; i += 2)
			{
				ret.Add(byteContent[i + 1]);
				ret.Add(byteContent[i]);
			}

			return ret;
		}

		/// <summary>
		/// Version equality needs all four components to match the parsed firmware version.
		/// </summary>
		public static Version FlippedVersionOfFw_1_1_3_0 = new Version("1.1.0.3");
	}
}
