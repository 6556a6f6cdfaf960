// Stand-in for the NeoBeat device (not the project's code): one simulated NeoBeat, its state, its
// advertisement, its GATT server and its DFU mode. The commands it answers are in Protocol.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;

namespace NeoBeatSimulator
{
	public partial class SimulatedNeoBeat
	{
		public static readonly Guid DeviceInformationService = new Guid("0000180A-0000-1000-8000-00805F9B34FB");
		public static readonly Guid FirmwareRevisionString = new Guid("00002A26-0000-1000-8000-00805F9B34FB");
		public static readonly Guid SerialNumberString = new Guid("00002A25-0000-1000-8000-00805F9B34FB");
		public static readonly Guid ClientCharacteristicConfiguration = new Guid("00002902-0000-1000-8000-00805F9B34FB");
		public static readonly Guid SecureDfuService = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");

		readonly object _lock = new object();
		readonly DeviceFile _file;
		readonly List<GattConnection> _connections = new List<GattConnection>();
		readonly List<Episode> _episodes;
		bool _onStand, _inRange = true;
		DateTime _radioOffUntil, _offUntil;
		List<byte> _upload;
		int _uploadSize, _uploadParts;

		public SimulatedNeoBeat(DeviceFile file, string folder)
		{
			_file = file;
			Serial = file.Serial ?? "";
			Firmware = file.Firmware == null ? null : Version.Parse(file.Firmware);
			AdvertiseFirmware = file.AdvertiseFirmware;
			Rssi = file.Rssi;
			_onStand = file.OnStand;
			InDfuMode = file.Dfu;
			FailUploads = file.FailUploads;
			ResetSettings();
			_errorLog = file.ErrorLog.ToList();
			_lifetime = file.Lifetime;
			_episodes = file.Episodes.OrderBy(e => e.Timestamp).Select(e => new Episode(e, folder)).ToList();
		}

		public string Name => _file.Name;
		public string Mac => _file.Mac;
		public string Serial { get; private set; }
		public Version Firmware { get; private set; }
		public bool AdvertiseFirmware { get; set; }
		public int Rssi { get; set; }
		public SensorsFile Sensors => _file.Sensors;
		public bool PoweredOn => DateTime.UtcNow >= _offUntil;
		public bool InDfuMode { get; private set; }
		public bool InTestMode { get; private set; }
		/// <summary>Firmware uploads still to break off (after their first part; the device stays in DFU mode).</summary>
		public int FailUploads { get; set; }

		/// <summary>On the charging stand (Charging mode) or off it (Clinical mode); putting it on the stand powers it on.</summary>
		public bool OnStand
		{
			get { return _onStand; }
			set { lock (_lock) { _onStand = value; if (value && !PoweredOn) _offUntil = DateTime.UtcNow; } }
		}

		/// <summary>False: gone out of range, it stops advertising and its connections drop.</summary>
		public bool InRange
		{
			get { return _inRange; }
			set { _inRange = value; if (!value) DropConnections(); }
		}

		public bool IsAdvertising => _inRange && PoweredOn && DateTime.UtcNow >= _radioOffUntil;
		public bool IsConnected { get { lock (_lock) return _connections.Count > 0; } }
		/// <summary>A connected phone has turned the response notifications on.</summary>
		public bool IsNotifying { get { lock (_lock) return _connections.Any(c => c.Notifying); } }

		/// <summary>The address it advertises at: its MAC, or in DFU mode MAC+1 (last byte + 1, as a Nordic bootloader does).</summary>
		public string Address => InDfuMode ? Mac.Substring(0, Mac.Length - 2) + ((Convert.ToByte(Mac.Substring(Mac.Length - 2), 16) + 1) & 0xFF).ToString("X2") : Mac;
		public string AdvertisedName => InDfuMode ? BLE.Names.NeoBeatInDfuMode : Name;
		public int UnreadEpisodes { get { lock (_lock) return _episodes.Count(e => e.Info.Status == FileStatus.NeverTransferred); } }
		public IReadOnlyList<EpisodeFile> Episodes { get { lock (_lock) return _episodes.Select(e => e.Info).ToList(); } }

		/// <summary>
		/// The scan record: AD structures flags, manufacturer data (not in DFU mode) and the local
		/// name. The manufacturer data is [len][0xFF][company 0xFFFF (the SIG's id for tests)][mode: 1 Charging, 2 Clinical]
		/// [unread episodes u16 LE | heart rate, signal quality][serial, 10 bytes, space padded]
		/// [firmware major, minor, build, revision; zeros when not advertised], so that
		/// NeoBeatAdvertisementPackage reads it at offset = index of the 0xFF byte.
		/// </summary>
		public byte[] ScanRecord
		{
			get
			{
				var record = new List<byte> { 2, 0x01, 0x06 };
				if (!InDfuMode)
				{
					var data = new List<byte> { 0xFF, 0xFF, 0xFF, (byte)(OnStand ? 1 : 2) };
					data.AddRange(OnStand ? BitConverter.GetBytes((ushort)UnreadEpisodes) : new[] { Sensors.HeartRate, (byte)Sensors.SignalQuality });
					data.AddRange(Encoding.UTF8.GetBytes(Serial.PadRight(10).Substring(0, 10)));
					var fw = AdvertiseFirmware ? Firmware : null;
					data.AddRange(fw == null ? new byte[4] : new[] { fw.Major, fw.Minor, Math.Max(fw.Build, 0), Math.Max(fw.Revision, 0) }.Select(p => (byte)p));
					record.Add((byte)data.Count);
					record.AddRange(data);
				}
				var name = Encoding.ASCII.GetBytes(AdvertisedName);
				record.Add((byte)(name.Length + 1));
				record.Add(0x09);
				record.AddRange(name);
				return record.ToArray();
			}
		}

		/// <summary>
		/// The GATT server. Application mode: Device Information (firmware revision and serial
		/// strings) and the NeoBeat service, command characteristic (write with response) and
		/// response characteristic (notify, its CCCD first). DFU mode: the Secure DFU service only,
		/// without characteristics, since the DFU stand-in uploads through BeginFirmwareUpload,
		/// UploadFirmware and ActivateFirmware.
		/// </summary>
		public IReadOnlyList<GattServiceInfo> Services => InDfuMode
			? new[] { new GattServiceInfo(SecureDfuService) }
			: new[]
			{
				new GattServiceInfo(DeviceInformationService, new GattCharacteristicInfo(FirmwareRevisionString, GattCharacteristicInfo.Read), new GattCharacteristicInfo(SerialNumberString, GattCharacteristicInfo.Read)),
				new GattServiceInfo(BLE.NeoBeatService, new GattCharacteristicInfo(BLE.NeoBeatCommandCharacteristic, GattCharacteristicInfo.Write),
					new GattCharacteristicInfo(BLE.NeoBeatResponseCharacteristic, GattCharacteristicInfo.Notify, ClientCharacteristicConfiguration)),
			};

		/// <summary>
		/// A central connects; null when it does not advertise. It keeps advertising while
		/// connected, so the phone's list keeps seeing it.
		/// </summary>
		public GattConnection Connect(Action<Guid, byte[]> notify, Action dropped)
		{
			lock (_lock)
			{
				if (!IsAdvertising) return null;
				var connection = new GattConnection(this, notify, dropped);
				_connections.Add(connection);
				return connection;
			}
		}

		internal void Disconnected(GattConnection connection)
		{
			lock (_lock) _connections.Remove(connection);
		}

		void DropConnections()
		{
			GattConnection[] connections;
			lock (_lock)
			{
				connections = _connections.ToArray();
				_connections.Clear();
			}
			foreach (var connection in connections) connection.Drop();
		}

		internal byte[] Read(Guid characteristic)
		{
			if (InDfuMode) return null;
			if (characteristic == FirmwareRevisionString) return Encoding.ASCII.GetBytes(Firmware?.ToString() ?? "");
			if (characteristic == SerialNumberString) return Encoding.ASCII.GetBytes(Serial);
			return null;
		}

		/// <summary>Reboots into the DFU bootloader ("Dfu(NeoB)" at MAC+1), as the DFU library's buttonless jump does.</summary>
		public void EnterDfuMode()
		{
			DropConnections();
			lock (_lock)
			{
				InDfuMode = true;
				_upload = null;
			}
		}

		/// <summary>Starts a firmware upload of this many bytes; false when not in DFU mode or not reachable.</summary>
		public bool BeginFirmwareUpload(int size)
		{
			lock (_lock)
			{
				if (!InDfuMode || !IsAdvertising) return false;
				_upload = new List<byte>();
				_uploadSize = size;
				_uploadParts = 0;
				return true;
			}
		}

		/// <summary>Takes the next part of the upload; false when the link is lost, or (FailUploads) after the first part.</summary>
		public bool UploadFirmware(byte[] part)
		{
			lock (_lock)
			{
				if (!InDfuMode || !IsAdvertising || _upload == null) return false;
				if (++_uploadParts == 2 && FailUploads > 0)
				{
					FailUploads--;
					_upload = null;
					return false;
				}
				_upload.AddRange(part);
				return true;
			}
		}

		/// <summary>
		/// Validates the upload (all of it arrived) and reboots (silent for a second) as a NeoBeat
		/// with that version. A real NeoBeat reads the version from the image; the bundled image is
		/// a blank placeholder, so the uploader passes the version the image is named for.
		/// </summary>
		public bool ActivateFirmware(Version version)
		{
			lock (_lock)
			{
				if (!InDfuMode || _upload == null || _upload.Count != _uploadSize) return false;
				Firmware = version;
				InDfuMode = InTestMode = false;
				_upload = null;
				_radioOffUntil = DateTime.UtcNow.AddSeconds(1);
			}
			DropConnections();
			return true;
		}

		class Episode
		{
			public readonly EpisodeFile Info;
			public readonly byte[] Stream;
			public readonly uint Size;

			/// <summary>
			/// The episode stream (the layout ChargingNeoBeat documents): for each part in FileType
			/// order (Acceleration, ECG, Parametrized, Event) a u32 LE length, the part's bytes and
			/// the marker EndOfInternalFile 0x5AA5 (A5 5A); FileInfo.FileSize = the sum of the four
			/// part lengths.
			/// </summary>
			public Episode(EpisodeFile info, string folder)
			{
				Info = info;
				var stream = new List<byte>();
				foreach (var name in new[] { info.Acceleration, info.Ecg, info.Parametrized, info.Event })
				{
					var part = name == null ? new byte[0] : File.ReadAllBytes(Path.Combine(folder, name));
					stream.AddRange(BitConverter.GetBytes((uint)part.Length));
					stream.AddRange(part);
					stream.AddRange(new byte[] { 0xA5, 0x5A });
					Size += (uint)part.Length;
				}
				Stream = stream.ToArray();
			}
		}
	}

	public class GattServiceInfo
	{
		public GattServiceInfo(Guid uuid, params GattCharacteristicInfo[] characteristics)
		{
			Uuid = uuid;
			Characteristics = characteristics;
		}

		public Guid Uuid { get; }
		public IReadOnlyList<GattCharacteristicInfo> Characteristics { get; }
	}

	public class GattCharacteristicInfo
	{
		/// <summary>Property bits as GATT defines them.</summary>
		public const int Read = 2, Write = 8, Notify = 16;

		public GattCharacteristicInfo(Guid uuid, int properties, params Guid[] descriptors)
		{
			Uuid = uuid;
			Properties = properties;
			Descriptors = descriptors;
		}

		public Guid Uuid { get; }
		public int Properties { get; }
		public IReadOnlyList<Guid> Descriptors { get; }
	}

	/// <summary>One central's link to a simulated NeoBeat: requests in, notifications out.</summary>
	public class GattConnection
	{
		readonly SimulatedNeoBeat _device;
		readonly Action<Guid, byte[]> _notify;
		readonly Action _dropped;
		bool _open = true, _notifying;

		internal GattConnection(SimulatedNeoBeat device, Action<Guid, byte[]> notify, Action dropped)
		{
			_device = device;
			_notify = notify;
			_dropped = dropped;
		}

		public SimulatedNeoBeat Device => _device;
		public IReadOnlyList<GattServiceInfo> Services => _device.Services;

		/// <summary>A write request; false when refused (link down or not the command characteristic).</summary>
		public bool Write(Guid characteristic, byte[] value)
		{
			if (!_open || _device.InDfuMode || characteristic != BLE.NeoBeatCommandCharacteristic) return false;
			_device.Handle(this, value);
			return true;
		}

		public byte[] Read(Guid characteristic) => _open ? _device.Read(characteristic) : null;

		/// <summary>Writing the response characteristic's CCCD turns its notifications (or indications) on or off.</summary>
		public bool WriteDescriptor(Guid characteristic, Guid descriptor, byte[] value)
		{
			if (!_open || characteristic != BLE.NeoBeatResponseCharacteristic || descriptor != SimulatedNeoBeat.ClientCharacteristicConfiguration) return false;
			_notifying = value.Length > 0 && value[0] != 0;
			return true;
		}

		internal bool Notifying => _open && _notifying;

		internal void Notify(byte[] value)
		{
			if (_open && _notifying) _notify(BLE.NeoBeatResponseCharacteristic, value);
		}

		/// <summary>The central disconnects.</summary>
		public void Close()
		{
			_open = false;
			_device.Disconnected(this);
		}

		/// <summary>The device drops the link.</summary>
		internal void Drop()
		{
			if (!_open) return;
			_open = false;
			_dropped();
		}
	}
}
