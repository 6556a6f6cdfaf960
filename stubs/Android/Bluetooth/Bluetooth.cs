// Stand-in for Android's Bluetooth API (android.bluetooth, java.util.UUID and the Bluetooth system
// service): the members that 001 and 005 call, working against the simulated NeoBeats of
// stubs/NeoBeatSimulator.
using System;
using System.Collections.Generic;
using System.Linq;
using NeoBeatSimulator;

namespace Android.Content
{
	public abstract partial class Context
	{
		public const string BluetoothService = "bluetooth";

		public virtual Java.Lang.Object GetSystemService(string name) => name == BluetoothService ? Bluetooth.BluetoothManager.Instance : null;
	}
}

namespace Java.Util
{
	public sealed partial class UUID : Java.Lang.Object
	{
		readonly Guid _value;

		UUID(Guid value)
		{
			_value = value;
		}

		public static UUID FromString(string uuid) => new UUID(Guid.Parse(uuid));
		internal static UUID From(Guid uuid) => new UUID(uuid);
		internal Guid Guid => _value;

		/// <summary>Lower case, as java.util.UUID writes it.</summary>
		public override string ToString() => _value.ToString("D");
		public override bool Equals(object obj) => obj is UUID other && other._value == _value;
		public override int GetHashCode() => _value.GetHashCode();
	}
}

namespace Android.Bluetooth
{
	public enum ProfileType
	{
		Gatt = 7,
		GattServer = 8
	}

	public enum ProfileState
	{
		Disconnected = 0,
		Connecting = 1,
		Connected = 2,
		Disconnecting = 3
	}

	public partial class BluetoothManager : Java.Lang.Object
	{
		internal static readonly BluetoothManager Instance = new BluetoothManager();

		public BluetoothAdapter Adapter => BluetoothAdapter.DefaultAdapter;

		/// <summary>Connected while any GATT link to the device is up, whichever side opened it (as Android answers for Gatt and GattServer alike).</summary>
		public ProfileState GetConnectionState(BluetoothDevice device, ProfileType profile)
		{
			return BluetoothGatt.IsLinkUp(device.Address) ? ProfileState.Connected : ProfileState.Disconnected;
		}
	}

	public partial class BluetoothAdapter : Java.Lang.Object
	{
		public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

		static readonly BluetoothAdapter _default = new BluetoothAdapter();
		readonly Dictionary<string, BluetoothDevice> _devices = new Dictionary<string, BluetoothDevice>(StringComparer.OrdinalIgnoreCase);
		readonly LE.BluetoothLeScanner _scanner = new LE.BluetoothLeScanner();
		bool _enabled = true;

		public static BluetoothAdapter DefaultAdapter => _default;

		/// <summary>On by default; the host may turn it off with Disable, the enable request turns it on with Enable.</summary>
		public bool IsEnabled => _enabled;
		public bool Enable() => _enabled = true;
		public bool Disable() => !(_enabled = false);

		/// <summary>Null while Bluetooth is off, as on Android.</summary>
		public LE.BluetoothLeScanner BluetoothLeScanner => _enabled ? _scanner : null;

		/// <summary>One BluetoothDevice object per address.</summary>
		public BluetoothDevice GetRemoteDevice(string address)
		{
			lock (_devices)
			{
				if (!_devices.TryGetValue(address, out var device)) _devices[address] = device = new BluetoothDevice(address.ToUpperInvariant());
				return device;
			}
		}
	}

	public partial class BluetoothDevice : Java.Lang.Object
	{
		internal BluetoothDevice(string address)
		{
			Address = address;
		}

		public string Address { get; }

		/// <summary>The name last heard in its advertisement.</summary>
		public string Name { get; internal set; }

		/// <summary>Starts connecting; the result comes to the callback's OnConnectionStateChange.</summary>
		public BluetoothGatt ConnectGatt(Content.Context context, bool autoConnect, BluetoothGattCallback callback)
		{
			var gatt = new BluetoothGatt(this, callback);
			gatt.Connect();
			return gatt;
		}
	}
}
