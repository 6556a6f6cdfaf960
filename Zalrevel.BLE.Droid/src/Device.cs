/*
 * Represents one remote BLE device on Android, keyed by a Guid built from its MAC address. When a
 * GATT callback is given, the constructor subscribes to it. A services-discovered callback
 * rebuilds the Service list from the BluetoothGatt and raises ServicesDiscovered, and
 * characteristic changes are forwarded only when their device ID matches. Helper methods find
 * device-information characteristics in Characteristics, read them with StartReadAsync and convert
 * the bytes to strings. Connection state is asked of the system BluetoothManager on each access
 * rather than stored.
 */
namespace Zalrevel.BLE.Droid
{
	using System;
	using System.Collections.Generic;
	using System.Threading.Tasks;
	using System.Linq;
	using Android.Bluetooth;

	public class Device : DeviceBase
	{
		protected BluetoothDevice _nativeDevice;
		protected BluetoothGatt _gatt;
		protected GattCallback _gattCallback;
		private Guid _id;
		protected IList<IService> _services = new List<IService>();
		protected int _rssi;
		/// <summary>
		/// Set only by CloseGatt; once it is true, Disconnect does nothing.
		/// </summary>
		private bool _gattDisconnected;
		private string _address;
		private Adapter _adapter;

		public Device(BluetoothDevice nativeDevice, BluetoothGatt gatt, GattCallback gattCallback, int rssi, Adapter adapter)
		{
			_nativeDevice = nativeDevice;
			_gatt = gatt;
			_gattCallback = gattCallback;
			_rssi = rssi;
			_adapter = adapter;
			_id = GetGuidFromDevice(_nativeDevice);
			_gattDisconnected = false;

			// Without a callback no handlers are attached and _address stays null, so Address
			// returns null.
			if (_gattCallback != null)
			{
				_address = _gatt.Device.Address;

				_gattCallback.ServicesDiscovered += (s, e) =>
				{
					var services = _gatt.Services;
					// A new list replaces the old one on every discovery, so a list obtained
					// earlier from Services is not updated.
					_services = new List<IService>();

					foreach (var service in services)
					{
						_services.Add(new Service(service, _gatt, _gattCallback, _adapter));
					}

					ServicesDiscovered?.Invoke(this, e);
				};

				_gattCallback.CharacteristicChanged += (s, e) =>
				{
					if (e.Characteristic.DeviceId == _id)
						CharacteristicChanged?.Invoke(this, e);
				};
			}
		}

    /// <summary>
    /// Starts with an empty delegate, so raising it needs no subscriber.
    /// </summary>
    public override event EventHandler ServicesDiscovered = delegate { };

    public override event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged = delegate { };

    public override string Address
		{
			get { return _address; }

		}

		public override Guid ID
		{
			get { return _id; }
		}

		/// <summary>
		/// Defines a unique ID from the device's MAC address
		/// </summary>
		public static Guid GetGuidFromDevice(BluetoothDevice device)
		{
			byte[] guidBytes = new byte[16];
			var macWithoutColons = device.Address.Replace(":", "");

			var macBytes = Enumerable.Range(0, macWithoutColons.Length)
				.Where(x => x % 2 == 0)
				.Select(x => Convert.ToByte(macWithoutColons.Substring(x, 2), 16))
				.ToArray();

			macBytes.CopyTo(guidBytes, 10);
			return new Guid(guidBytes);
		}

		public override ManufacturerData ManufacturerData { get; set; }

    public override string Name
		{
			get
			{
				return _nativeDevice.Name;

			}
		}
		public override int Rssi
		{
			get { return _rssi; }
		}

		public override object NativeDevice
		{
			get { return _nativeDevice; }
		}

		public override DeviceState State
		{
			get
			{
				return GetState();
			}
		}

		public override IList<IService> Services
		{
			get
			{
				return _services;
			}
		}

		public override IAdapter Adapter
		{
			get { return _adapter; }
		}

        public override string RescuerName { get; set; }

		public override bool isBootloaderMode
		{
			get { return isDeviceInBootloaderMode(); }
		}

		public override Task<bool> isResusciMainCpuStateInvalid
		{
			get { return isResusciMainCpuStateInvalidAsync(); }
		}

		public override void DiscoverServices()
		{
			this._gatt.DiscoverServices();
		}

		public override async Task<string> GetFirmwareRevisionStringAsync()
		{
			// Searches the base-class Characteristics; returns an empty string when absent, while
			// GetSerialNumberAsync returns null in the same case.
			var firmwareRevision = this.Characteristics.FirstOrDefault(characteristic => characteristic.ID.Equals(BleConstants.Characteristic.DeviceInformation.FirmwareRevisionString));

			if (null == firmwareRevision)
			{
				return "";
			}

			var readItem = await firmwareRevision.StartReadAsync();
			// readItem is null when StartReadAsync gave up after its retries;
			// GetFirmwareRevisionString turns that into an empty string.
			return GetFirmwareRevisionString(readItem?.Characteristic.Value);
		}

		public override void Disconnect()
        {
            if (!_gattDisconnected) 
            {
                _gatt?.Disconnect();
            }
        }

		public override async Task<string> GetSerialNumberAsync()
		{
			var serialNumber = this.Characteristics.FirstOrDefault(characteristic => characteristic.ID.Equals(BleConstants.Characteristic.DeviceInformation.SerialNumberString));

			if (null == serialNumber)
			{
				return null;
			}

			var readItem = await serialNumber.StartReadAsync();
			return GetSerialNumberString(readItem?.Characteristic.Value);
		}

		/// <summary>
		/// True only when discovery produced at most four services and one of them matches either
		/// update-service ID. Before discovery _services is empty, so the result is false.
		/// </summary>
		public bool isDeviceInBootloaderMode()
		{
            Log.Info($"device: { this.Name } has services: { _services.Count}", null, "isDeviceInBootloaderMode");
            Guid NordicDeviceUpdateService = new Guid("00001530-1212-EFDE-1523-785FEABCD123");
			Guid NordicSecureDFUService = new Guid("0000FE59-0000-1000-8000-00805F9B34FB");

			return _services.Count <= 4 && _services.Any(service => service.ID.Equals(NordicDeviceUpdateService) || service.ID.Equals(NordicSecureDFUService));
		}

		public async Task<bool> isResusciMainCpuStateInvalidAsync()
		{
			// The read happens only when ManufacturerData is present with IsResusciManikin set.
			// The state counts as invalid only when the revision text is exactly "INITIAL VALUE".
			if (this.ManufacturerData != null && this.ManufacturerData.IsResusciManikin)
			{
				var softwareRevision = this.Characteristics.FirstOrDefault(characteristic => characteristic.ID.Equals(BleConstants.Characteristic.DeviceInformation.SoftwareRevisionString));

				if (null == softwareRevision)
				{
					return false;
				}

				var readItem = await softwareRevision.StartReadAsync();
				// Reuses the firmware conversion because both values are plain byte-to-char text.
				var softwareRevisionValue = GetFirmwareRevisionString(readItem?.Characteristic.Value);
				Log.Info($"Resusci Software Revision: {softwareRevisionValue}", null, "isResusciMainCpuStateInvalidAsync");

				if (softwareRevisionValue == "INITIAL VALUE")
					return true;
			}
			return false;
		}

		string GetSerialNumberString(byte[] value)
		{
			if (value == null)
				return string.Empty;

			return GetStringFromBytes(value);
		}

		/// <summary>
		/// Maps each byte to one char with the same code, so a multi-byte UTF-8 sequence becomes
		/// several characters and a zero byte is kept as '\0'.
		/// </summary>
		static string GetStringFromBytes(byte[] value)
		{
			return value.Aggregate("", (current, b) => current + (char)b);
		}

		string GetFirmwareRevisionString(byte[] value)
		{
			if (value == null)
				return string.Empty;

			return GetStringFromBytes(value);
		}

		public override void ReadRemoteRssi()
        {
            _gatt.ReadRemoteRssi();
        }

        /// <summary>
        /// Only marks the device as closed so that later Disconnect calls are skipped; the
        /// BluetoothGatt itself is left untouched here.
        /// </summary>
        public override void CloseGatt()
        {
            _gattDisconnected = true;
        }

		/// <summary>
		/// Queried on each call; a null manager, Disconnected and Disconnecting all map to
		/// DeviceState.Disconnected.
		/// </summary>
		protected DeviceState GetState()
		{
			var context = Android.App.Application.Context;
			var bluetoothManager = (BluetoothManager)context.GetSystemService(Android.Content.Context.BluetoothService);

			var state = bluetoothManager?.GetConnectionState(_nativeDevice, Android.Bluetooth.ProfileType.GattServer);

			if (state != null)
			{
				switch (state.Value)
				{
					case Android.Bluetooth.ProfileState.Connected:
						return DeviceState.Connected;
					case Android.Bluetooth.ProfileState.Connecting:
						return DeviceState.Connecting;
					case Android.Bluetooth.ProfileState.Disconnected:
					case Android.Bluetooth.ProfileState.Disconnecting:
						break;
				}
			}
			return DeviceState.Disconnected;
		}
    /// <summary>
    /// With no GATT the device is returned as is. Otherwise service discovery runs again, and the
    /// method returns once ServicesDiscovered fires, with no timeout.
    /// </summary>
    public override async Task<IDevice> GetDeviceOnNewAdapterAsync()
    {
      //  The device has handled connection and is being referred to the adapter for device specific interrogation. 
      if (_gatt == null)
      {
        return this;
      }

      {
        var taskCompletionSource = new TaskCompletionSource<IDevice>();

        void handler(object sender, EventArgs e)
        {
          this.ServicesDiscovered -= handler;
          taskCompletionSource.TrySetResult(this);
        };

        // Subscribed before DiscoverServices so that a fast callback is not missed; the handler
        // unhooks itself after the first event.
        this.ServicesDiscovered += handler;

        this._gatt.DiscoverServices();

        await taskCompletionSource.Task.ConfigureAwait(false);

        return this;
      }
    }
	}
}
