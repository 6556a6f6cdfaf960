// Stand-in for Android's LE scanner (android.bluetooth.le): scans hear the advertisements of the
// simulated NeoBeats of stubs/NeoBeatSimulator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NeoBeatSimulator;

namespace Android.Bluetooth.LE
{
	public enum ScanMode
	{
		Opportunistic = -1,
		LowPower = 0,
		Balanced = 1,
		LowLatency = 2
	}

	public enum ScanCallbackType
	{
		AllMatches = 1
	}

	public abstract partial class ScanCallback : Java.Lang.Object
	{
		public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result) { }
	}

	public partial class ScanResult : Java.Lang.Object
	{
		internal ScanResult(BluetoothDevice device, int rssi, ScanRecord scanRecord)
		{
			Device = device;
			Rssi = rssi;
			ScanRecord = scanRecord;
		}

		public BluetoothDevice Device { get; }
		public int Rssi { get; }
		public ScanRecord ScanRecord { get; }
	}

	public partial class ScanRecord : Java.Lang.Object
	{
		readonly byte[] _bytes;

		internal ScanRecord(byte[] bytes)
		{
			_bytes = bytes;
		}

		public byte[] GetBytes() => _bytes;
	}

	public partial class ScanFilter : Java.Lang.Object
	{
		internal string DeviceName;

		public partial class Builder : Java.Lang.Object
		{
			readonly ScanFilter _filter = new ScanFilter();

			public Builder SetDeviceName(string deviceName)
			{
				_filter.DeviceName = deviceName;
				return this;
			}

			/// <summary>
			/// Build returns the builder's own filter, so a later SetDeviceName also changes
			/// filters already built; Android's build makes a new ScanFilter each time.
			/// </summary>
			public ScanFilter Build() => _filter;
		}
	}

	public partial class ScanSettings : Java.Lang.Object
	{
		internal ScanMode Mode;

		public partial class Builder : Java.Lang.Object
		{
			readonly ScanSettings _settings = new ScanSettings();

			public Builder SetScanMode(ScanMode scanMode)
			{
				_settings.Mode = scanMode;
				return this;
			}

			/// <summary>
			/// Likewise a later SetScanMode changes settings already built, unlike Android.
			/// </summary>
			public ScanSettings Build() => _settings;
		}
	}

	/// <summary>
	/// A scan reports each advertising device that a filter matches (by name; no filter: all)
	/// once a second, as long as it advertises, on a background thread. Every mode scans alike.
	/// </summary>
	public partial class BluetoothLeScanner : Java.Lang.Object
	{
		const int IntervalMs = 1000;
		readonly Dictionary<ScanCallback, Timer> _scans = new Dictionary<ScanCallback, Timer>();

		public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
		{
			var names = filters?.Select(f => f.DeviceName).ToList() ?? new List<string>();
			var busy = 0;
			lock (_scans)
			{
				// A callback that is already scanning is ignored here; Android reports
				// SCAN_FAILED_ALREADY_STARTED to its onScanFailed.
				if (_scans.ContainsKey(callback)) return;
				_scans[callback] = new Timer(_ =>
				{
					if (Interlocked.Exchange(ref busy, 1) == 1) return;
					try
					{
						foreach (var device in Simulator.Devices.Where(d => d.IsAdvertising && (names.Count == 0 || names.Contains(d.AdvertisedName))))
						{
							lock (_scans) if (!_scans.ContainsKey(callback)) return;
							var native = BluetoothAdapter.DefaultAdapter.GetRemoteDevice(device.Address);
							native.Name = device.AdvertisedName;
							callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(native, device.Rssi, new ScanRecord(device.ScanRecord)));
						}
					}
					catch (Exception e) { Console.Error.WriteLine(e); }
					finally { busy = 0; }
				}, null, 0, IntervalMs);
			}
		}

		public void StopScan(ScanCallback callback)
		{
			lock (_scans)
			{
				if (_scans.TryGetValue(callback, out var timer)) timer.Dispose();
				_scans.Remove(callback);
			}
		}
	}
}
