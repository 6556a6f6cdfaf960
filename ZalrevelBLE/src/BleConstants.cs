/*
 * Gathers the BLE enums, standard UUIDs, descriptor names and event argument types shared by the
 * adapter and device code.
 */
using System;
using System.Collections.Generic;

namespace Zalrevel.BLE
{
	public static class BleConstants
	{
		public enum CharacteristicNotification
		{
			Notify,
			Indicate
		}

		public enum GattFormat
		{
			Uint8,
			Uint16,
			Uint32
		}

		public static class Characteristic
		{
			public static class DeviceInformation
			{
				/// <summary>
				/// All three use the Bluetooth base UUID with the 16-bit assigned number in the
				/// first group, so only that group differs.
				/// </summary>
				public static readonly Guid FirmwareRevisionString = new Guid("00002A26-0000-1000-8000-00805F9B34FB");
				public static readonly Guid SerialNumberString = new Guid("00002A25-0000-1000-8000-00805F9B34FB");
				public static readonly Guid SoftwareRevisionString = new Guid("00002A28-0000-1000-8000-00805F9B34FB");
			}
		}
	}

	public struct KnownDescriptor
	{
		public string Name;
		public Guid ID;
	}

	public static class KnownDescriptors
	{
		static readonly Dictionary<Guid, string> Names = new Dictionary<Guid, string>
		{
			{ new Guid("00002902-0000-1000-8000-00805F9B34FB"), "Client Characteristic Configuration" },
		};

		public static KnownDescriptor Lookup(Guid id)
		{
			// An id not in the table still yields a descriptor, named "Unknown descriptor"; no
			// exception is thrown.
			return new KnownDescriptor { ID = id, Name = Names.TryGetValue(id, out var name) ? name : "Unknown descriptor" };
		}
	}

	public class CharacteristicReadEventArgs : EventArgs
	{
		public ICharacteristic Characteristic { get; set; }
	}

	public class WriteEventArgs : EventArgs
	{
		public ICharacteristic Characteristic { get; set; }
	}

	public class DeviceConnectionEventArgs : EventArgs
	{
		public IDevice Device { get; set; }
	}

	public class DeviceDiscoveredEventArgs : EventArgs
	{
		/// <summary>
		/// Adapter.OnScanResult fills Rssi and ScanRecord with the values it also stores on the
		/// Device, so handlers can read them from either place.
		/// </summary>
		public IDevice Device { get; set; }
		public int Rssi { get; set; }
		public byte[] ScanRecord { get; set; }
	}
}
