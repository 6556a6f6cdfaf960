// Stand-in for Android's GATT client (android.bluetooth.BluetoothGatt and its callback, services,
// characteristics and descriptors), connected to the simulated NeoBeats of stubs/NeoBeatSimulator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Java.Util;
using NeoBeatSimulator;

namespace Android.Bluetooth
{
	public enum GattStatus
	{
		Success = 0,
		ReadNotPermitted = 2,
		WriteNotPermitted = 3,
		Failure = 257
	}

	[Flags]
	public enum GattProperty
	{
		Broadcast = 1,
		Read = 2,
		WriteNoResponse = 4,
		Write = 8,
		Notify = 16,
		Indicate = 32,
		SignedWrite = 64,
		ExtendedProps = 128
	}

	[Flags]
	public enum GattPermission
	{
		Read = 1,
		Write = 16
	}

	public enum GattWriteType
	{
		NoResponse = 1,
		Default = 2,
		Signed = 4
	}

	/// <summary>The low 4 bits are the value's length in bytes, as on Android.</summary>
	public enum GattFormat
	{
		Uint8 = 0x11,
		Uint16 = 0x12,
		Uint32 = 0x14
	}

	public abstract partial class BluetoothGattCallback : Java.Lang.Object
	{
		public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState) { }
		public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status) { }
		public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value, GattStatus status) { }
		public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status) { }
		public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value) { }
		public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status) { }
		public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status) { }
	}

	/// <summary>
	/// One GATT client link. As on Android: one read or write at a time (another one is refused
	/// until its callback), requests refused while the link is down, callbacks in order on a
	/// background thread, none after Close. A failed connect reports status 133 (GATT_ERROR) after
	/// 2 s (Android takes about 30 s).
	/// </summary>
	public partial class BluetoothGatt : Java.Lang.Object
	{
		const int ConnectDelayMs = 100, FailedConnectMs = 2000, DiscoveryDelayMs = 50;
		static readonly List<BluetoothGatt> _links = new List<BluetoothGatt>();
		readonly BluetoothGattCallback _callback;
		readonly object _lock = new object();
		readonly HashSet<Guid> _notifying = new HashSet<Guid>();
		Task _tail = Task.CompletedTask;
		GattConnection _connection;
		List<BluetoothGattService> _services = new List<BluetoothGattService>();
		bool _busy, _closed;

		internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
		{
			Device = device;
			_callback = callback;
		}

		public BluetoothDevice Device { get; }
		public IList<BluetoothGattService> Services { get { lock (_lock) return _services.ToList(); } }

		internal static bool IsLinkUp(string address)
		{
			lock (_links) return _links.Any(g => g.Device.Address == address);
		}

		internal void Connect()
		{
			Post(() =>
			{
				var connection = Simulator.AtAddress(Device.Address)?.Connect(Notified, Dropped);
				if (connection == null)
				{
					Post(() => Call(c => c.OnConnectionStateChange(this, (GattStatus)133, ProfileState.Disconnected)), FailedConnectMs);
					return;
				}
				lock (_lock)
				{
					if (_closed)
					{
						connection.Close();
						return;
					}
					_connection = connection;
				}
				lock (_links) _links.Add(this);
				Call(c => c.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
			}, ConnectDelayMs);
		}

		public void Disconnect()
		{
			if (TakeConnection() is GattConnection connection)
			{
				connection.Close();
				Post(() => Call(c => c.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Disconnected)));
			}
		}

		public void Close()
		{
			lock (_lock) _closed = true;
			TakeConnection()?.Close();
		}

		public bool DiscoverServices()
		{
			var connection = _connection;
			if (connection == null) return false;
			Post(() =>
			{
				var services = connection.Services.Select(s => new BluetoothGattService(s)).ToList();
				lock (_lock) _services = services;
				Call(c => c.OnServicesDiscovered(this, GattStatus.Success));
			}, DiscoveryDelayMs);
			return true;
		}

		public bool ReadRemoteRssi()
		{
			var connection = _connection;
			if (connection == null) return false;
			Post(() => Call(c => c.OnReadRemoteRssi(this, connection.Device.Rssi, GattStatus.Success)));
			return true;
		}

		public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
		{
			var value = characteristic.GetValue()?.ToArray() ?? new byte[0];
			var connection = (characteristic.Properties & (GattProperty.Write | GattProperty.WriteNoResponse)) != 0 ? Begin() : null;
			if (connection == null) return false;
			Post(() =>
			{
				var written = connection.Write(characteristic.Uuid.Guid, value);
				End();
				Call(c => c.OnCharacteristicWrite(this, characteristic, written ? GattStatus.Success : GattStatus.WriteNotPermitted));
			});
			return true;
		}

		public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
		{
			var connection = (characteristic.Properties & GattProperty.Read) != 0 ? Begin() : null;
			if (connection == null) return false;
			Post(() =>
			{
				var value = connection.Read(characteristic.Uuid.Guid);
				End();
				if (value != null) characteristic.SetValue(value);
				Call(c => c.OnCharacteristicRead(this, characteristic, value ?? new byte[0], value != null ? GattStatus.Success : GattStatus.ReadNotPermitted));
			});
			return true;
		}

		/// <summary>Local only: whether this client passes the characteristic's notifications on.</summary>
		public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
		{
			lock (_lock)
			{
				if (enable) _notifying.Add(characteristic.Uuid.Guid);
				else _notifying.Remove(characteristic.Uuid.Guid);
				return !_closed;
			}
		}

		public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
		{
			var value = descriptor.Value?.ToArray() ?? new byte[0];
			var connection = Begin();
			if (connection == null) return false;
			Post(() =>
			{
				var written = connection.WriteDescriptor(descriptor.Characteristic.Uuid.Guid, descriptor.Uuid.Guid, value);
				End();
				Call(c => c.OnDescriptorWrite(this, descriptor, written ? GattStatus.Success : GattStatus.WriteNotPermitted));
			});
			return true;
		}

		GattConnection Begin()
		{
			lock (_lock)
			{
				if (_connection == null || _busy) return null;
				_busy = true;
				return _connection;
			}
		}

		void End()
		{
			lock (_lock) _busy = false;
		}

		GattConnection TakeConnection()
		{
			GattConnection connection;
			lock (_lock)
			{
				connection = _connection;
				_connection = null;
				_busy = false;
			}
			lock (_links) _links.Remove(this);
			return connection;
		}

		void Notified(Guid uuid, byte[] value)
		{
			Post(() =>
			{
				BluetoothGattCharacteristic characteristic;
				lock (_lock)
				{
					if (!_notifying.Contains(uuid)) return;
					characteristic = _services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid.Guid == uuid);
				}
				if (characteristic == null) return;
				characteristic.SetValue(value);
				Call(c => c.OnCharacteristicChanged(this, characteristic, value));
			});
		}

		/// <summary>The device dropped the link (status 19, remote user terminated connection).</summary>
		void Dropped()
		{
			if (TakeConnection() != null) Post(() => Call(c => c.OnConnectionStateChange(this, (GattStatus)19, ProfileState.Disconnected)));
		}

		void Post(Action action, int delayMs = 0)
		{
			lock (_lock)
			{
				_tail = _tail.ContinueWith(async _ =>
				{
					if (delayMs > 0) await Task.Delay(delayMs);
					try { action(); }
					catch (Exception e) { Console.Error.WriteLine(e); }
				}, TaskScheduler.Default).Unwrap();
			}
		}

		void Call(Action<BluetoothGattCallback> callback)
		{
			if (!_closed) callback(_callback);
		}
	}

	public partial class BluetoothGattService : Java.Lang.Object
	{
		internal BluetoothGattService(GattServiceInfo service)
		{
			Uuid = UUID.From(service.Uuid);
			Characteristics = service.Characteristics.Select(c => new BluetoothGattCharacteristic(UUID.From(c.Uuid), (GattProperty)c.Properties, 0)).ToList();
			foreach (var pair in Characteristics.Zip(service.Characteristics, (native, info) => new { native, info }))
			{
				foreach (var descriptor in pair.info.Descriptors) pair.native.Descriptors.Add(new BluetoothGattDescriptor(UUID.From(descriptor), pair.native));
			}
		}

		public UUID Uuid { get; }
		public IList<BluetoothGattCharacteristic> Characteristics { get; }
	}

	public partial class BluetoothGattCharacteristic : Java.Lang.Object
	{
		byte[] _value;

		/// <summary>
		/// permissions is ignored and not kept here, unlike Android, which stores it and returns it
		/// from getPermissions.
		/// </summary>
		public BluetoothGattCharacteristic(UUID uuid, GattProperty properties, GattPermission permissions)
		{
			Uuid = uuid;
			Properties = properties;
		}

		public UUID Uuid { get; }
		public GattProperty Properties { get; }
		public IList<BluetoothGattDescriptor> Descriptors { get; } = new List<BluetoothGattDescriptor>();
		public GattWriteType WriteType { get; set; } = GattWriteType.Default;

		public byte[] GetValue() => _value;

		public bool SetValue(byte[] value)
		{
			_value = value;
			return true;
		}

		/// <summary>Writes the value little-endian at the offset, making the value that long when it has none yet.</summary>
		public bool SetValue(int value, GattFormat formatType, int offset)
		{
			var length = (int)formatType & 0xF;
			if (_value == null) _value = new byte[offset + length];
			if (offset + length > _value.Length) return false;
			for (var i = 0; i < length; i++) _value[offset + i] = (byte)(value >> (8 * i));
			return true;
		}
	}

	public partial class BluetoothGattDescriptor : Java.Lang.Object
	{
		public static IList<byte> EnableNotificationValue => new byte[] { 1, 0 };
		public static IList<byte> EnableIndicationValue => new byte[] { 2, 0 };

		internal BluetoothGattDescriptor(UUID uuid, BluetoothGattCharacteristic characteristic)
		{
			Uuid = uuid;
			Characteristic = characteristic;
		}

		public UUID Uuid { get; }
		public BluetoothGattCharacteristic Characteristic { get; }
		/// <summary>
		/// Internal here, so app code cannot read the value back; Android's descriptor exposes its
		/// value through a public getValue.
		/// </summary>
		internal byte[] Value { get; private set; }

		public bool SetValue(byte[] value)
		{
			Value = value;
			return true;
		}
	}
}
