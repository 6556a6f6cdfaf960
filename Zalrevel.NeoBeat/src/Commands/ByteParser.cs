/*
 * Maps .NET types to converters between raw command payloads and typed values: one table decodes a
 * response into the type a command expects, and the other encodes an argument before it is sent.
 * Both tables are filled once in the static constructor, so they are ready before any lookup.
 * Decoders receive the payload and a firmware version, and only the HeartRateParametrized entry
 * uses that version. Numeric entries read from index 0 with BitConverter, so trailing bytes are
 * ignored and byte order follows the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Commands
{
	public static class ByteParser
	{
		/// <summary>
		/// Looked up by the result type of Command&lt;T&gt;; a type with no entry throws
		/// KeyNotFoundException.
		/// </summary>
		public static Dictionary<Type, Func<byte[], Version, Object>> FromByteArrayParsers { get; }
		/// <summary>
		/// Keyed by the argument's type, and each encoder casts the object back, so a value of
		/// another type throws InvalidCastException. Unlike the decoder table, it has no entry for
		/// short, Version or the record types.
		/// </summary>
		public static Dictionary<Type, Func<Object, byte[]>> ToByteArrayParsers { get; }

		static ByteParser()
		{
			// For example, the short entry reads 0xFFFF as ushort 65535 and casts it to -1.
			FromByteArrayParsers = new Dictionary<Type, Func<byte[], Version, Object>>()
			{
				{typeof(System.Version), GetVersion},
				{typeof(System.DateTime), (bytes, version) => TimestampParser.GetDateWithOffsetFromTimeStamp(BitConverter.ToUInt32(bytes, 0), 0) },
				{typeof(uint), (bytes, version) => BitConverter.ToUInt32(bytes, 0)},
				{typeof(ushort), (bytes, version) => BitConverter.ToUInt16(bytes, 0)},
				{typeof(short), (bytes, version) => (short) BitConverter.ToUInt16(bytes, 0)},
				{typeof(byte), (bytes, version) => bytes[0]},
				{typeof(string), GetStringFromBytes},
				{typeof(bool), (bytes, version) => GetBool(bytes[0])},
				{typeof(float), (bytes, version) => BitConverter.ToSingle(bytes, 0)},
				{typeof(HeartRateParametrized), (bytes, version) => new HeartRateParametrized(bytes, version, 0)},
				{typeof(BatteryVoltageAndExtPowerStatus), (bytes, version) => new BatteryVoltageAndExtPowerStatus(bytes)},
				{typeof(ECGMeasurement), (bytes, version) => new ECGMeasurement(bytes)},
				{typeof(FilePackage), (bytes, version) =>
				{
					// Only 18-byte responses, a 2-byte number plus 16 content bytes, are decoded.
					// Anything else yields null.
					if (bytes.Length != 18)
					{
						return null;
					}
					return new FilePackage(bytes, 0);
				}},
				{typeof(EmptyReturnValue), (bytes, version) =>new EmptyReturnValue()},
				{typeof(Files.FileInfo), (bytes, version) => new Files.FileInfo(bytes)},
				{typeof(LifeTimeData), (bytes, version) => new LifeTimeData(bytes)},
				{typeof(Files.ErrorEvent), (bytes, version) => new Files.ErrorEvent(bytes)},
				{typeof(PostErrorList), (bytes, version) => new PostErrorList(bytes[0])},
			};

			// Text is encoded as UTF-8, while GetStringFromBytes decodes one char per byte, so
			// only ASCII strings round-trip unchanged.
			ToByteArrayParsers = new Dictionary<Type, Func<object, byte[]>>()
			{
				{typeof(string), (value) => Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes((string)value))},
				{typeof(bool), (value) => BitConverter.GetBytes((bool)value)},
				{typeof(byte), (value) => new byte[] { (byte)value }},
				{typeof(ushort), (value) => BitConverter.GetBytes((ushort)value)},
				{typeof(uint), (value) => BitConverter.GetBytes((uint)value)},
				{typeof(float), (value) => BitConverter.GetBytes((float)value)},		
				{typeof(byte[]), (value) => (byte[])value},
				{typeof(DateTime), (value) => BitConverter.GetBytes(TimestampParser.GetTimestampFromDateTime((DateTime)value))},
				{typeof(TransferParameters), (value) =>
					{
						var parameters = (TransferParameters)value;
						var bytes = new List<byte>();
						// Layout is FileId in BitConverter order, then one byte for the package
						// count, then Filter cut to its low byte.
						bytes.AddRange(BitConverter.GetBytes(parameters.FileId));
						bytes.Add(parameters.NumberOfPackagesPerTransmission);
						bytes.Add((byte) parameters.Filter);
						return bytes.ToArray();
					}
				},
			};
		}

		public static Object GetVersion(byte[] bytes, Version version)
		{
			// Bytes are in reverse order, so bytes[3] is the major part.
			return new Version(bytes[3], bytes[2], bytes[1], bytes[0]);
		}

		public static string GetStringFromBytes(byte[] value, Version version)
		{
			// Each byte becomes one char, which is Latin-1 style, so multi-byte UTF-8 is not
			// decoded.
			return value.Aggregate(string.Empty, (current, b) => current + (char)b);
		}

		public static bool GetBitSet(Byte dataByte, int bitIndex)
		{
			// Bit 0 is the lowest, so 0b00000100 with index 2 masks to 4 and gives true.
			return (dataByte & (1 << bitIndex)) > 0;
		}

		public static bool GetBool(byte byteValue)
		{
			return byteValue != 0;
		}
	}
}
