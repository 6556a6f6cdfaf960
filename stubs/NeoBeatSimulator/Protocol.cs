// Stand-in for the NeoBeat device (not the project's code): the commands a simulated NeoBeat
// answers. A request is the u16 LE command id and the value bytes (ByteParser.ToByteArrayParsers);
// each answer is a notification of the u16 LE response id and the payload that Command<T>.ParseResult
// reads. The ids come from 002's ConfigCommands, DataTransferCommands and TestCommands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;

namespace NeoBeatSimulator
{
	public partial class SimulatedNeoBeat
	{
		class CommandInfo
		{
			public string Name;
			public Type Type;
			public int Id, ResponseId;
		}

		static readonly Dictionary<int, CommandInfo> Commands = new[] { typeof(ConfigCommands), typeof(DataTransferCommands), typeof(TestCommands) }
			.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
			.Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Command<>))
			.Select(f => new CommandInfo
			{
				Name = f.Name,
				Type = f.FieldType.GetGenericArguments()[0],
				Id = (int)f.FieldType.GetProperty("CommandId").GetValue(f.GetValue(null)),
				ResponseId = (int)f.FieldType.GetProperty("ResponseId").GetValue(f.GetValue(null)),
			})
			.ToDictionary(c => c.Id);

		static readonly byte[] True = { 1 };

		readonly Dictionary<string, byte[]> _settings = new Dictionary<string, byte[]>();
		readonly List<ErrorEntry> _errorLog;
		LifetimeFile _lifetime;
		TimeSpan _clockOffset;
		int _listed, _errorCursor, _perBatch = 1, _batchStart, _nextPackage;
		Episode _transfer;

		/// <summary>The device's clock (UTC); setting it is the clock running wrong (e.g. after a flat battery).</summary>
		public DateTime Clock { get => DateTime.UtcNow + _clockOffset; set => _clockOffset = value - DateTime.UtcNow; }
		public IReadOnlyList<ErrorEntry> ErrorLog { get { lock (_lock) return _errorLog.ToList(); } }
		public LifetimeFile Lifetime => _lifetime;

		/// <summary>A setting's value (the command name without Get/Set; the LED states too), as the phone would read it.</summary>
		public object GetSetting(string name)
		{
			var type = Commands.Values.First(c => c.Name == "Get" + name || c.Name == "Set" + name).Type;
			lock (_lock) return ByteParser.FromByteArrayParsers[type](Setting(name, type), Firmware);
		}

		/// <summary>Back to the device file's settings (SetDefaultConfigurationValues).</summary>
		void ResetSettings() => _settings.Clear();

		byte[] Setting(string name, Type type)
		{
			if (_settings.TryGetValue(name, out var bytes)) return bytes;
			if (name == "SerialNumber") return Encoding.UTF8.GetBytes(Serial);
			var value = _file.Settings.TryGetValue(name, out var token) ? token.ToObject(type) : null;
			if (type == typeof(bool)) return new[] { (byte)(value != null && (bool)value ? 1 : 0) };
			if (type == typeof(byte)) return new[] { (byte)(value ?? (byte)0) };
			if (type == typeof(short)) return BitConverter.GetBytes((short)(value ?? (short)0));
			if (type == typeof(uint)) return BitConverter.GetBytes((uint)(value ?? 0u));
			if (type == typeof(float)) return BitConverter.GetBytes((float)(value ?? 0f));
			return Encoding.UTF8.GetBytes((string)value ?? "");
		}

		/// <summary>Answers one request; an unknown command id, or a device switched off, gets no answer.</summary>
		internal void Handle(GattConnection connection, byte[] request)
		{
			if (request == null || request.Length < 2 || !PoweredOn || !Commands.TryGetValue(request[0] | request[1] << 8, out var command)) return;
			Action after = null;
			List<byte[]> answers;
			lock (_lock) answers = Answer(command, request.Skip(2).ToArray(), ref after);
			foreach (var answer in answers) connection.Notify(answer);
			after?.Invoke();
		}

		List<byte[]> Answer(CommandInfo c, byte[] value, ref Action after)
		{
			var sensors = _file.Sensors;
			switch (c.Name)
			{
				case "GetFirmware":
					var fw = Firmware ?? new Version(0, 0, 0, 0);
					return One(c, new[] { Math.Max(fw.Revision, 0), Math.Max(fw.Build, 0), fw.Minor, fw.Major }.Select(p => (byte)p).ToArray());
				case "SetRTCDateTime":
					_clockOffset = TimestampParser.UnixEpoch.AddSeconds(BitConverter.ToUInt32(value, 0)) - DateTime.UtcNow;
					goto case "GetRTCDateTime";
				case "GetRTCDateTime":
					return One(c, BitConverter.GetBytes((uint)(Clock - TimestampParser.UnixEpoch).TotalSeconds));
				case "SetDefaultConfigurationValues":
					ResetSettings();
					return One(c, True);
				// The episode walk: first = oldest, next = the one after the last answered, last =
				// newest; past either end the answer is a FileInfo with status NoMoreFiles.
				case "GetInfoForFirstEpisode":
					_listed = 0;
					return One(c, FileInfoBytes(_listed));
				case "GetInfoForNextEpisode":
					_listed = Math.Min(_listed + 1, _episodes.Count);
					return One(c, FileInfoBytes(_listed));
				case "GetInfoForLastEpisode":
					_listed = _episodes.Count - 1;
					return One(c, FileInfoBytes(_listed));
				// TransferParameters: FileId = the episode's FileInfo.TimeStamp, packages per request,
				// and a filter that this device does not need (the FileId names the file).
				case "SetFileDataTransferParameters":
					_transfer = _episodes.FirstOrDefault(e => e.Info.Timestamp == BitConverter.ToUInt32(value, 0));
					_perBatch = Math.Max((int)value[4], 1);
					_batchStart = _nextPackage = 0;
					return One(c, new byte[0]);
				case "GetFirstPackageOfFileData":
					return Packages(c, 0);
				case "GetNextPackageOfFileData":
					return Packages(c, _nextPackage);
				case "GetCurrentPackageOfFileData":
					return Packages(c, _batchStart);
				case "GetDeviceLifetimeData":
					return One(c, new List<byte[]>
					{
						BitConverter.GetBytes(_lifetime.LatestError), BitConverter.GetBytes(_lifetime.AccumulatedClinicalRunTime),
						BitConverter.GetBytes(_lifetime.AccumulatedTimeOnPatient), BitConverter.GetBytes(_lifetime.NumberOfInacivityTimeouts),
						BitConverter.GetBytes(_lifetime.NumberOfExitsDueToChargeMode), BitConverter.GetBytes(_lifetime.NumberOfExitsDueToLowBatter),
					}.SelectMany(b => b).ToArray());
				// The error log walk ends with (or, empty, is only) EmptyLog with state NoError.
				case "GetFirstErrorEvent":
					_errorCursor = 0;
					return One(c, ErrorEventBytes(_errorCursor));
				case "GetNextErrorEvent":
					_errorCursor = Math.Min(_errorCursor + 1, _errorLog.Count);
					return One(c, ErrorEventBytes(_errorCursor));
				case "GetLastErrorEvent":
					_errorCursor = _errorLog.Count - 1;
					return One(c, ErrorEventBytes(_errorCursor));
				case "EnterTestMode":
				case "ExitTestMode":
					InTestMode = c.Name == "EnterTestMode";
					return One(c, True);
				case "PerformPost":
					return One(c, new[] { _file.PostResult });
				case "DeleteAllDataEpisodes":
					_episodes.Clear();
					_transfer = null;
					return One(c, True);
				case "DeleteErrorLog":
					_errorLog.Clear();
					return One(c, True);
				case "ResetDeviceLifetimeData":
					_lifetime = new LifetimeFile();
					return One(c, True);
				// Shutdown: the answer goes out, then the device powers off until it is put on its
				// stand (OnStand; the app tells the user so, and ignores it for 10 s after shutting it down).
				case "Shutdown":
					_offUntil = DateTime.MaxValue;
					// Switched off, it ends no link: the phone finds the link lost at its supervision timeout.
					after = () => System.Threading.Tasks.Task.Delay(4000).ContinueWith(_ => DropConnections());
					return One(c, True);
				case "DisableRadionNMinutes":
					InTestMode = false;
					_radioOffUntil = DateTime.UtcNow.AddMinutes(Math.Min((int)value[0], 10));
					after = DropConnections;
					return One(c, value.Take(1).ToArray());
				case "MeasureECGFor3Seconds":
					return One(c, BitConverter.GetBytes(sensors.EcgLow).Concat(BitConverter.GetBytes(sensors.EcgHigh)).ToArray());
				case "MeasureImpedanceForPoint5Seconds":
					return One(c, BitConverter.GetBytes(sensors.Impedance));
				// One slow-data record: 16 bytes (s16 temperature, u16 acceleration energy) from
				// firmware 1.1.3.4 on, 14 before; at rest, lying flat (Z = 1000 mg).
				case "GetCurrentParametrizedData":
					var record = new List<byte> { 0, 0, sensors.HeartRate, (byte)sensors.SignalQuality };
					record.AddRange(HeartRateParametrized.GetLength(Firmware) == 16 ? new byte[] { 36, 0, 5, 0 } : new byte[] { 36, 5 });
					record.AddRange(new byte[] { 0, 0, 0, 0, 0xE8, 0x03 }.Concat(BitConverter.GetBytes((ushort)sensors.Light)));
					return One(c, record.ToArray());
				case "GetBatteryVoltageAndPowerIndicator":
					return One(c, BitConverter.GetBytes(sensors.BatteryMv).Concat(new[] { (byte)(OnStand ? 1 : 0) }).ToArray());
				case "GetLightSensorOutput":
					return One(c, BitConverter.GetBytes(sensors.Light));
				case "TestDarknessDetection":
					return One(c, new[] { (byte)(sensors.Light < BitConverter.ToUInt32(Setting("DeepSleepLightTreshold", typeof(uint)), 0) ? 1 : 0) });
				case "CommitConfigData":
				case "DeleteBluetoothBonds":
				case "PerformAccelerometerSelfTest":
				case "TestMotionActivation":
				case "TestPatientContact":
					return One(c, True);
				default:
					// A setting (the LED commands too): a Set keeps the value, Get and Set answer the value held.
					var name = c.Name.Substring(3);
					if (c.Name.StartsWith("Set"))
					{
						_settings[name] = value;
						if (name == "SerialNumber") Serial = Encoding.UTF8.GetString(value);
					}
					return One(c, Setting(name, c.Type));
			}
		}

		static List<byte[]> One(CommandInfo c, byte[] payload) => new List<byte[]> { Frame(c.ResponseId, payload) };

		static byte[] Frame(int responseId, byte[] payload) => new[] { (byte)responseId, (byte)(responseId >> 8) }.Concat(payload).ToArray();

		/// <summary>FileInfo, 17 bytes: u32 start, u32 size, u8 status, u16 ECG Hz, u16 acc Hz, u16 length, u16 patient time.</summary>
		byte[] FileInfoBytes(int index)
		{
			if (index < 0 || index >= _episodes.Count) return new byte[17];
			var e = _episodes[index];
			return new List<byte[]>
			{
				BitConverter.GetBytes(e.Info.Timestamp), BitConverter.GetBytes(e.Size), new[] { (byte)e.Info.Status },
				BitConverter.GetBytes(e.Info.EcgHz), BitConverter.GetBytes(e.Info.AccHz), BitConverter.GetBytes(e.Info.Length), BitConverter.GetBytes(e.Info.PatientTime),
			}.SelectMany(b => b).ToArray();
		}

		/// <summary>ErrorEvent, 9 bytes: event id, 3 unused, u32 time, state.</summary>
		byte[] ErrorEventBytes(int index)
		{
			var entry = index >= 0 && index < _errorLog.Count ? _errorLog[index] : new ErrorEntry { EventId = (byte)EventId.EmptyLog, State = (byte)ErrorState.NoError };
			return new byte[] { entry.EventId, 0, 0, 0 }.Concat(BitConverter.GetBytes(entry.Timestamp)).Concat(new[] { entry.State }).ToArray();
		}

		/// <summary>
		/// Up to N notifications from package <paramref name="start"/> on, each the u16 LE package
		/// number (0-based, running, wrapping at 65536) and 16 stream bytes, the last one zero-padded.
		/// A request past the end gets one NoMorePackages (0x2072) without payload. Sending the last
		/// package marks the episode Transferred.
		/// </summary>
		List<byte[]> Packages(CommandInfo c, int start)
		{
			if (_transfer == null || start * 16 >= _transfer.Stream.Length) return new List<byte[]> { Frame(DataTransferCommands.NoMorePackagesResponseCode, new byte[0]) };
			var stream = _transfer.Stream;
			var packages = new List<byte[]>();
			_batchStart = start;
			for (_nextPackage = start; _nextPackage < start + _perBatch && _nextPackage * 16 < stream.Length; _nextPackage++)
			{
				var package = new byte[18];
				BitConverter.GetBytes((ushort)_nextPackage).CopyTo(package, 0);
				Array.Copy(stream, _nextPackage * 16, package, 2, Math.Min(16, stream.Length - _nextPackage * 16));
				packages.Add(Frame(c.ResponseId, package));
			}
			if (_nextPackage * 16 >= stream.Length && _transfer.Info.Status == FileStatus.NeverTransferred) _transfer.Info.Status = FileStatus.Transferred;
			return packages;
		}
	}
}
