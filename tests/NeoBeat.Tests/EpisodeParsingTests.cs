/*
 * Builds NeoBeat bytes by hand and checks what the library's parsers make of them: event data as
 * length-type-value records, slow-data records whose size follows the firmware, ECG samples with
 * codes in their top bits, acceleration records, command responses behind their header, the byte
 * encoders and the CSV export. EventBytes is shared: DeviceEpisodesJobsTests writes its output as
 * each simulated episode's event part, so the serial, firmware and start given there are what the
 * app later stores. Multi-byte values are laid out with BitConverter's byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Files.EventData;

namespace NeoBeat.Tests
{
	/// <summary>The rules the episode jobs rest on, through 002's own parsers.</summary>
	public class EpisodeParsingTests
	{
		/// <summary>
		/// A record is its value's length, then its type, then the value: Tlv(8, 250, 0) gives {2,
		/// 8, 250, 0}.
		/// </summary>
		static byte[] Tlv(byte type, params byte[] value) => new[] { (byte)value.Length, type }.Concat(value).ToArray();

		internal static byte[] EventBytes(string serial = "NB00000042", string firmware = "1.2.8.26", uint start = 1700000000)
		{
			var v = Version.Parse(firmware);
			return Tlv(1, BitConverter.GetBytes(start))
				.Concat(Tlv(2, Encoding.UTF8.GetBytes(serial)))
				.Concat(Tlv(3, (byte)v.Revision, (byte)v.Build, (byte)v.Minor, (byte)v.Major))
				.Concat(Tlv(4, 3, 1))
				.Concat(Tlv(5, BitConverter.GetBytes((ushort)3900)))
				.Concat(Tlv(6, 1))
				.Concat(Tlv(7, BitConverter.GetBytes((ushort)600)))
				.Concat(Tlv(8, BitConverter.GetBytes((ushort)250)))
				.ToArray();
		}

		/// <summary>
		/// 16 bytes: time (2), heart rate, signal quality, temperature 36 (2), energy 300 (2), X
		/// (2), Y -20 (2), Z 980 (2), light 77 (2).
		/// </summary>
		static byte[] SlowRecord16(ushort t, byte hr, sbyte sq, short x) =>
			BitConverter.GetBytes(t).Concat(new[] { hr, (byte)sq }).Concat(BitConverter.GetBytes((short)36))
				.Concat(BitConverter.GetBytes((ushort)300)).Concat(BitConverter.GetBytes(x))
				.Concat(BitConverter.GetBytes((short)-20)).Concat(BitConverter.GetBytes((short)980)).Concat(BitConverter.GetBytes((ushort)77)).ToArray();

		[Fact]
		public void EventDataTlvGivesEveryField()
		{
			var data = new EventData(EventBytes());

			Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20), data.Start);
			Assert.Equal("NB00000042", data.DeviceIdentifier);
			Assert.Equal(new Version(1, 2, 8, 26), data.SoftwareVersion);
			Assert.Equal("0x13", data.PostResult);
			Assert.Equal(3900, data.BatteryVoltageAtStartOfEpisode);
			Assert.True(data.LiveStreaming);
			Assert.Equal(600, data.Timeout);
			Assert.Equal(250, data.ECGRate);
		}

		[Fact]
		public void UnknownEventTypeSkipsItsRecordAndDuplicateTypeThrows()
		{
			// Type 0x7F is unknown: its record is skipped and only the type-8 value 500 remains,
			// with or without byte flipping.
			var withUnknown = Tlv(0x7F, 0x01, 0x05).Concat(Tlv(8, BitConverter.GetBytes((ushort)500))).ToArray();
			Assert.Equal("500", EventDataParser.Parse(withUnknown).Single().Value);
			Assert.Equal("500", EventDataFlipper.ParseWithoutByteFlipping(withUnknown).Single().Value);

			var twice = Tlv(8, 250, 0).Concat(Tlv(8, 244, 1)).ToArray();
			// Two records of the same type make EventData throw.
			Assert.Throws<ArgumentException>(() => new EventData(twice));
		}

		[Fact]
		public void SlowDataRecordSizeFollowsFirmware()
		{
			var record16 = SlowRecord16(5, 123, -1, -300);
			var parsed = ParameterizedDataParser.Parse(record16.Concat(record16).ToArray(), new Version(1, 2, 8, 26));
			Assert.Equal(2, parsed.Count);
			Assert.Equal(123, parsed[0].HeartRate);
			Assert.Equal(-1, parsed[0].SignalQuality);
			Assert.Equal(36, parsed[0].Temperature);
			Assert.Equal(300, parsed[0].AccelerateEnergy);
			Assert.Equal(-300, parsed[0].AccelerateX);
			Assert.Equal(77, parsed[1].Light);

			// 14-byte records before 1.1.3.4: one-byte temperature and energy.
			var record14 = new byte[] { 9, 0, 140, 2, 0xFE, 12, 0x10, 0, 0x20, 0, 0x30, 0, 5, 0 };
			var old = ParameterizedDataParser.Parse(record14, new Version(1, 1, 3, 2)).Single();
			Assert.Equal(-2, old.Temperature);
			Assert.Equal(12, old.AccelerateEnergy);
			Assert.Equal(0x30, old.AccelerateZ);

			// A length that is not a whole number of records gives nothing.
			Assert.Empty(ParameterizedDataParser.Parse(record16.Take(15).ToArray(), new Version(1, 2, 8, 26)));
		}

		[Fact]
		public void EcgCodesGiveQualityAndQrsMarks()
		{
			// Puts the code in bits 11 to 14 and keeps the value's sign bit and low 11 bits:
			// Sample(1, -5) is 0xFFFB & 0x87FF = 0x87FB, then | 0x0800 = 0x8FFB, which still
			// parses to -5.
			short Sample(int code, short value) => (short)((value & unchecked((short)0x87FF)) | (code << 11));
			var samples = new short[] { Sample(0, 100), Sample(1, -5), Sample(6, 7), Sample(0, 0), Sample(8, 1), Sample(4, 3) };
			var bytes = samples.SelectMany(BitConverter.GetBytes).ToArray();

			var ecg = EcgDataParser.Parse(bytes);

			Assert.Equal(new short[] { 2, 1, 1, 2, 2, -2 }, ecg.Select(e => e.SigQual).ToArray());
			Assert.Equal(new[] { false, false, true, true, true, false }, ecg.Select(e => e.QRS).ToArray());
			Assert.Equal(100, ecg[0].Differential);
			Assert.Equal(-5, ecg[1].Differential);
			// A code-4 sample gives -32768 and quality -2 whatever its value bits.
			Assert.Equal(-32768, ecg[5].Differential);
			Assert.Equal(100 * 0.00356f, ecg[0].DifferentialMilliVolt, 5);

			// A QRS code on the first sample has no earlier mark to move or split.
			Assert.True(EcgDataParser.Parse(BitConverter.GetBytes(Sample(7, 3))).Single().QRS);
			Assert.True(EcgDataParser.Parse(BitConverter.GetBytes(Sample(8, 3))).Single().QRS);
		}

		[Fact]
		public void AccelerationRecordsAreEightBytes()
		{
			var bytes = new short[] { 10, -1, 2, 1000 }.SelectMany(BitConverter.GetBytes).ToArray();
			var acc = AccelerationDataParser.Parse(bytes).Single();
			Assert.Equal(new[] { 10, -1, 2, 1000 }, new[] { acc.accelerationEnergy, acc.accelerationX, acc.accelerationY, acc.accelerationZ });
			// Seven bytes, one short of a record, give nothing.
			Assert.Empty(AccelerationDataParser.Parse(bytes.Take(7).ToArray()));
		}

		[Fact]
		public void CommandParseResultDropsTheResponseHeader()
		{
			// The two header bytes are dropped; the rest, 26, 8, 2, 1, read reversed as in
			// EventBytes.
			var firmware = ConfigCommands.GetFirmware.ParseResult(new byte[] { 0x12, 0x10, 26, 8, 2, 1 }, null);
			Assert.Equal(new Version(1, 2, 8, 26), firmware);

			// Status byte 0xFF reads as NeverTransferred, the same byte the filter encodes to
			// below.
			var info = DataTransferCommands.GetInfoForFirstEpisode.ParseResult(
				new byte[] { 0x02, 0x20 }.Concat(BitConverter.GetBytes(1700000000u)).Concat(BitConverter.GetBytes(4096u))
					.Concat(new byte[] { 0xFF }).Concat(BitConverter.GetBytes((ushort)2000)).Concat(BitConverter.GetBytes((ushort)50))
					.Concat(BitConverter.GetBytes((ushort)600)).Concat(BitConverter.GetBytes((ushort)420)).ToArray(), null);
			Assert.Equal(FileStatus.NeverTransferred, info.FileStatus);
			Assert.Equal(500, info.ECGSampleFrequency);
			Assert.Equal(420, info.PatientTime);

			var package = DataTransferCommands.GetNextPackageOfFileData.ParseResult(new byte[] { 0x52, 0x20, 3, 0 }.Concat(Enumerable.Repeat((byte)9, 16)).ToArray(), null);
			Assert.Equal(3, package.Number);
			// A response holding only its header gives null.
			Assert.Null(DataTransferCommands.GetNextPackageOfFileData.ParseResult(new byte[] { 0x72, 0x20 }, null));

			var slow = TestCommands.GetCurrentParametrizedData.ParseResult(new byte[] { 0x22, 0x40 }.Concat(SlowRecord16(1, 99, 2, 5)).ToArray(), new Version(1, 2, 8, 26));
			Assert.Equal(99, slow.HeartRate);
		}

		[Fact]
		public void ValueBytesFollowTheirType()
		{
			Assert.Equal(new byte[] { 1 }, ByteParser.ToByteArrayParsers[typeof(bool)](true));
			Assert.Equal(new byte[] { 0x34, 0x12 }, ByteParser.ToByteArrayParsers[typeof(ushort)]((ushort)0x1234));
			var when = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
			var bytes = ByteParser.ToByteArrayParsers[typeof(DateTime)](when);
			Assert.Equal(when, DateTime.SpecifyKind((DateTime)ByteParser.FromByteArrayParsers[typeof(DateTime)](bytes, null), DateTimeKind.Utc));
			var parameters = new TransferParameters { FileId = 0x01020304, NumberOfPackagesPerTransmission = 8, Filter = FileStatus.NeverTransferred };
			// FileId in little-endian order, then packages per transmission, then the filter's
			// status byte.
			Assert.Equal(new byte[] { 4, 3, 2, 1, 8, 0xFF }, ByteParser.ToByteArrayParsers[typeof(TransferParameters)](parameters));
		}

		[Fact]
		public void CsvHasHeaderRowsThenOneRowPerRecord()
		{
			var slow = SlowRecord16(0, 120, 2, 1).Concat(SlowRecord16(1, 121, 2, 1)).ToArray();

			// A case id, a number and a location label are passed; the label ends the
			// serial-number row.
			var csv = EpisodeCSVProvider.GetCSV(EventBytes(), slow, "CASE-7", 1, "Bed 3").ToString();
			var lines = csv.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

			Assert.Contains("00000.000,S,1002,Serial number,NB00000042,Bed 3", lines);
			Assert.Contains("00000.000,S,1003,Firmware version,1.2.8.26", lines);
			Assert.Contains("00000.000,S,1014,Clinical use,Yes", lines);
			Assert.Contains(lines, l => l.StartsWith("00000.000,S,1010,") && l.EndsWith("CASE-7"));
			Assert.Equal(2, lines.Count(l => l.Contains(",E,101,")));
			Assert.Contains(lines, l => l.Contains(",E,101,") && l.Contains(",121,"));

			// Without a firmware entry the samples cannot be sized, so no sample rows are written.
			var withoutFw = EpisodeCSVProvider.GetCSV(Tlv(2, Encoding.UTF8.GetBytes("NB1")), slow).ToString();
			Assert.DoesNotContain(",E,101,", withoutFw);
		}
	}
}
