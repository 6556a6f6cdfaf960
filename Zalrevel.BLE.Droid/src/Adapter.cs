/*
 * Wraps the Android LE scanner and GATT client behind IAdapter. ConnectToDeviceAsync waits first
 * for a connection state change and then for service discovery, each under its own timeout.
 * Pending connects are keyed by device address and live connections by their BluetoothGatt, and
 * OnConnectionStateChange uses both maps to tell a connect result from a later drop.
 */
namespace Zalrevel.BLE.Droid
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Android.Bluetooth;
	using Android.Bluetooth.LE;

	/// <summary>
	/// Scans with the Android LE scanner for the given names, connects with ConnectGatt, and relays
	/// the read, write and change callbacks of every connection as its own events.
	/// </summary>
	public class Adapter : IAdapter
	{
		const int ConnectTimeoutMs = 15000;
		const int DiscoveryTimeoutMs = 10000;

		readonly ScanMode _scanMode;
		readonly List<string> _scanFilterNameList;
		readonly GattCallback _gattCallback;
		readonly ScanResultCallback _scanCallback;
		/// <summary>
		/// Connections are made one at a time: the GattCallback is shared, and a Device takes any
		/// ServicesDiscovered as its own.
		/// </summary>
		readonly SemaphoreSlim _connectLock = new SemaphoreSlim(1);
		readonly Dictionary<string, TaskCompletionSource<bool>> _connecting = new Dictionary<string, TaskCompletionSource<bool>>();
		readonly Dictionary<BluetoothGatt, Device> _connected = new Dictionary<BluetoothGatt, Device>();

		public event EventHandler<DeviceDiscoveredEventArgs> DeviceAdvertised;
		public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
		public event EventHandler<WriteEventArgs> CharacteristicWritten;
		public event EventHandler<CharacteristicReadEventArgs> CharacteristicRead;
		public event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged;

		public Adapter(ScanMode scanMode, List<string> scanFilterNameList)
		{
			_scanMode = scanMode;
			// A null name list means no filters, so the scan reports every advertiser.
			_scanFilterNameList = scanFilterNameList ?? new List<string>();
			_gattCallback = new GattCallback(this);
			_scanCallback = new ScanResultCallback(this);
		}

		BluetoothLeScanner Scanner => BluetoothAdapter.DefaultAdapter?.BluetoothLeScanner;

		public void StartScanningForDevices()
		{
			// One filter per name; a result is reported when any one filter matches.
			var filters = _scanFilterNameList.Select(name => new ScanFilter.Builder().SetDeviceName(name).Build()).ToList();
			Scanner?.StartScan(filters, new ScanSettings.Builder().SetScanMode(_scanMode).Build(), _scanCallback);
		}

		public void StopScanningForDevices()
		{
			Scanner?.StopScan(_scanCallback);
		}

		void OnScanResult(ScanResult result)
		{
			var scanRecord = result.ScanRecord?.GetBytes();
			var device = new Device(result.Device, null, null, result.Rssi, this)
			{
				ManufacturerData = new ManufacturerData { ScanRecord = scanRecord, Offset = FindManufacturerData(scanRecord) }
			};
			DeviceAdvertised?.Invoke(this, new DeviceDiscoveredEventArgs { Device = device, Rssi = result.Rssi, ScanRecord = scanRecord });
		}

		/// <summary>The index of the AD type byte (0xFF) of the manufacturer-specific AD structure, or -1.</summary>
		static int FindManufacturerData(byte[] scanRecord)
		{
			// Each AD structure is a length byte followed by that many bytes, the first being the
			// type, so the loop jumps length + 1 and stops at a zero length or the end. With 02 01
			// 06 05 FF it checks type 01 at index 1, jumps to index 3 and finds FF at index 4.
			for (var i = 0; scanRecord != null && i + 1 < scanRecord.Length && scanRecord[i] > 0; i += scanRecord[i] + 1)
			{
				if (scanRecord[i + 1] == 0xFF)
				{
					return i + 1;
				}
			}
			return -1;
		}

		/// <summary>
		/// Connects and discovers the services; null when the connection fails or discovery does not
		/// finish.
		/// </summary>
		public async Task<IDevice> ConnectToDeviceAsync(IDevice device)
		{
			var nativeDevice = (BluetoothDevice)device.NativeDevice;
			await _connectLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// Continuations run asynchronously, so completing the task inside the Bluetooth
				// callback does not run the rest of this method on that thread.
				var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				// Registered before ConnectGatt so that every state change from this connect finds
				// its entry.
				lock (_connecting) _connecting[nativeDevice.Address] = connected;
				var gatt = nativeDevice.ConnectGatt(Android.App.Application.Context, false, _gattCallback);
				// Counts as connected only if the callback answered true before the timeout; on a
				// timeout the task stays unfinished and its entry is removed below.
				var isConnected = await Task.WhenAny(connected.Task, Task.Delay(ConnectTimeoutMs)).ConfigureAwait(false) == connected.Task && connected.Task.Result;
				lock (_connecting) _connecting.Remove(nativeDevice.Address);

				if (!isConnected)
				{
					// A failed or timed-out link never entered _connected, so it is closed here
					// and no DeviceDisconnected is raised for it.
					gatt.Disconnect();
					gatt.Close();
					return null;
				}

				var connectedDevice = new Device(nativeDevice, gatt, _gattCallback, device.Rssi, this) { ManufacturerData = device.ManufacturerData };
				// Registered before discovery so that a drop during discovery is found, closed and
				// reported.
				lock (_connected) _connected[gatt] = connectedDevice;

				var discovery = connectedDevice.GetDeviceOnNewAdapterAsync();
				if (await Task.WhenAny(discovery, Task.Delay(DiscoveryTimeoutMs)).ConfigureAwait(false) != discovery)
				{
					// Only Disconnect is requested; the later disconnect callback removes the
					// entry, closes the gatt and raises DeviceDisconnected.
					DisconnectDevice(connectedDevice);
					return null;
				}
				return connectedDevice;
			}
			finally
			{
				_connectLock.Release();
			}
		}

		public void DisconnectDevice(IDevice device)
		{
			lock (_connected)
			{
				// A device with no live connection matches nothing, so the call does nothing.
				_connected.FirstOrDefault(c => c.Value.ID == device.ID).Key?.Disconnect();
			}
		}

		/// <summary>
		/// Completes a pending connect; a connection that goes down is closed and reported as
		/// DeviceDisconnected.
		/// </summary>
		internal void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
		{
			TaskCompletionSource<bool> connecting;
			lock (_connecting) _connecting.TryGetValue(gatt.Device.Address, out connecting);
			// The first change for a pending address settles the connect, true only for Connected
			// with Success; TrySetResult fails on an already settled task, so later changes fall
			// through to the drop handling.
			if (connecting != null && connecting.TrySetResult(newState == ProfileState.Connected && status == GattStatus.Success))
			{
				return;
			}

			if (newState != ProfileState.Disconnected)
			{
				return;
			}

			Device device;
			lock (_connected)
			{
				if (_connected.TryGetValue(gatt, out device))
				{
					_connected.Remove(gatt);
				}
			}
			// Closed even when the gatt is not in _connected; only a known device raises
			// DeviceDisconnected.
			gatt.Close();
			if (device != null)
			{
				DeviceDisconnected?.Invoke(this, new DeviceConnectionEventArgs { Device = device });
			}
		}

		internal void OnCharacteristicRead(CharacteristicReadEventArgs e) => CharacteristicRead?.Invoke(this, e);

		internal void OnCharacteristicWritten(WriteEventArgs e) => CharacteristicWritten?.Invoke(this, e);

		internal void OnCharacteristicChanged(CharacteristicReadEventArgs e) => CharacteristicChanged?.Invoke(this, e);

		class ScanResultCallback : ScanCallback
		{
			readonly Adapter _adapter;

			public ScanResultCallback(Adapter adapter)
			{
				_adapter = adapter;
			}

			public override void OnScanResult(ScanCallbackType callbackType, ScanResult result)
			{
				_adapter.OnScanResult(result);
			}
		}
	}
}
