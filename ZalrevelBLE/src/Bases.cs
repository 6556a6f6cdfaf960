/*
 * Abstract bases for device and characteristic types; derived classes supply the platform members,
 * and the bases add only computed helpers on top of them. ManufacturerData carries advertisement
 * bytes from the scan to whoever reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalrevel.BLE
{
	public abstract class DeviceBase : IDevice
	{
		public abstract event EventHandler ServicesDiscovered;
		public abstract event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged;
		public abstract string Address { get; }
		public abstract Guid ID { get; }
		public abstract ManufacturerData ManufacturerData { get; set; }
		public abstract string Name { get; }
		public abstract int Rssi { get; }
		public abstract object NativeDevice { get; }
		public abstract DeviceState State { get; }
		public abstract IList<IService> Services { get; }
		public abstract IAdapter Adapter { get; }
		public abstract string RescuerName { get; set; }
		public abstract bool isBootloaderMode { get; }
		public abstract Task<bool> isResusciMainCpuStateInvalid { get; }
		public abstract void DiscoverServices();
		public abstract Task<string> GetFirmwareRevisionStringAsync();
		public abstract void Disconnect();
		public abstract Task<string> GetSerialNumberAsync();
		public abstract void ReadRemoteRssi();
		public abstract void CloseGatt();
		public abstract Task<IDevice> GetDeviceOnNewAdapterAsync();

		/// <summary>
		/// Enumerated afresh on every use, so it follows the current Services list; a null Services
		/// makes SelectMany throw.
		/// </summary>
		public IEnumerable<ICharacteristic> Characteristics => Services.SelectMany(s => s.Characteristics);
	}

	public abstract class CharacteristicBase : ICharacteristic
	{
		/// <summary>
		/// Left for derived classes to fill; the base never reads it.
		/// </summary>
		protected IList<IDescriptor> _descriptors;

		public abstract string Uuid { get; }
		public abstract Guid ID { get; }
		public abstract byte[] Value { get; }
		public abstract CharacteristicPropertyType Properties { get; }
		public abstract IList<IDescriptor> Descriptors { get; }
		public abstract object NativeCharacteristic { get; }
		public abstract Guid DeviceId { get; }

		/// <summary>
		/// Each check masks Properties with its flags, so one characteristic can report several
		/// abilities at once.
		/// </summary>
		public bool CanRead => (Properties & CharacteristicPropertyType.Read) != 0;
		/// <summary>
		/// True for either write flag, with or without response.
		/// </summary>
		public bool CanWrite => (Properties & (CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse)) != 0;
		public bool CanNotify => (Properties & CharacteristicPropertyType.Notify) != 0;
		public bool CanIndicate => (Properties & CharacteristicPropertyType.Indicate) != 0;

		public abstract void Write(byte[] data);
		public abstract void Write(int message, BleConstants.GattFormat gattFormat, int offset);
		public abstract Task<WriteEventArgs> WriteAsync(byte[] data);
		public abstract void StartRead();
		public abstract Task<CharacteristicReadEventArgs> StartUpdatesAsync(BleConstants.CharacteristicNotification? characteristicNotification);
		public abstract void StartNotificationUpdates();
		public abstract void StopNotificationUpdates();
		public abstract void StartUpdates(BleConstants.CharacteristicNotification? characteristicNotification, IAdapter adapter);
		public abstract Task StopUpdates();
		public abstract Task<CharacteristicReadEventArgs> StartReadAsync();
	}

	/// <summary>
	/// The manufacturer-specific data of an advertisement: the raw scan record and the index of
	/// the AD type byte (0xFF) of its manufacturer-specific structure, or -1 when it has none.
	/// </summary>
	public class ManufacturerData
	{
		public byte[] ScanRecord { get; set; }
		/// <summary>
		/// Starts at -1, the same not-found value Adapter.FindManufacturerData returns, so a record
		/// with no manufacturer structure and one never given an offset look alike.
		/// </summary>
		public int Offset { get; set; } = -1;
		public bool IsResusciManikin { get; set; }
	}
}
