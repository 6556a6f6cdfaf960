/*
 * Declares the contracts of a Bluetooth LE layer: an adapter that scans and connects, devices
 * holding services, services holding characteristics, characteristics holding descriptors, and a
 * logger for errors and events. A scan raises DeviceAdvertised for what it hears until
 * StopScanningForDevices. ConnectToDeviceAsync gives back a device whose Services are already
 * discovered. Its characteristics are then read with StartReadAsync, written with Write or
 * WriteAsync, and followed from StartUpdates until StopUpdates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalrevel.BLE
{
	public interface IDevice
	{
		event EventHandler ServicesDiscovered;
		event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged;
		Guid ID { get; }
		string Address { get; }
		string Name { get; }
		int Rssi { get; }
		/// <summary>
		/// Typed as object so the interface names no platform type; a caller must cast it to the
		/// platform's own device class to use it.
		/// </summary>
		object NativeDevice { get; }
		ManufacturerData ManufacturerData { get; set; }
		IList<IService> Services { get; }
		IEnumerable<ICharacteristic> Characteristics { get; }
		IAdapter Adapter { get; }
		void Disconnect();
		Task<IDevice> GetDeviceOnNewAdapterAsync();
	}

	/// <summary>
	/// A scan reports every advertisement it hears, again and again, with its raw scan record.
	/// </summary>
	public interface IAdapter
	{
		event EventHandler<DeviceDiscoveredEventArgs> DeviceAdvertised;
		event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
		void StartScanningForDevices();
		void StopScanningForDevices();
		/// <summary>
		/// Returns the connected device with its services discovered, or null when the connection fails.
		/// </summary>
		Task<IDevice> ConnectToDeviceAsync(IDevice device);
		void DisconnectDevice(IDevice device);
	}

	public interface IService
	{
		Guid ID { get; }
		IList<ICharacteristic> Characteristics { get; }
	}

	public interface ICharacteristic
	{
		string Uuid { get; }
		Guid ID { get; }
		Guid DeviceId { get; }
		byte[] Value { get; }
		CharacteristicPropertyType Properties { get; }
		IList<IDescriptor> Descriptors { get; }
		object NativeCharacteristic { get; }
		bool CanRead { get; }
		bool CanWrite { get; }
		bool CanNotify { get; }
		bool CanIndicate { get; }
		void Write(byte[] data);
		Task<WriteEventArgs> WriteAsync(byte[] data);
		void StartUpdates(BleConstants.CharacteristicNotification? characteristicNotification, IAdapter adapter);
		Task StopUpdates();
		Task<CharacteristicReadEventArgs> StartReadAsync();
	}

	public interface IDescriptor
	{
		object NativeDescriptor { get; }
		Guid ID { get; }
		string Name { get; }
	}

	public interface ILogger
	{
		void Error(string text, Exception ex, string errorId, IDictionary<string, string> properties = null);
		void Info(string eventId, IDictionary<string, string> dict = null, string name = null);
	}

	public enum DeviceState
	{
		Disconnected,
		Connecting,
		Connected
	}

	/// <summary>
	/// Values equal Android's GattProperty, which is cast to this type.
	/// </summary>
	[Flags]
	public enum CharacteristicPropertyType
	{
		/// <summary>
		/// Each value is one bit, so a characteristic that can be read and can notify has
		/// Properties 2 | 16 = 18, and a test for one ability masks its bit.
		/// </summary>
		Broadcast = 1,
		Read = 2,
		WriteWithoutResponse = 4,
		Write = 8,
		Notify = 16,
		Indicate = 32,
		AuthenticatedSignedWrites = 64,
		ExtendedProperties = 128
	}
}
