namespace Zalrevel.BLE.Droid
{
	using System;
	using Android.Bluetooth;

	/// <summary>
	/// The callback shared by every connection of one Adapter: it raises ServicesDiscovered and
	/// CharacteristicChanged for the Devices and feeds the Adapter's connection, read, write and
	/// change events.
	/// </summary>
	public class GattCallback : BluetoothGattCallback
	{
		readonly Adapter _adapter;

		public event EventHandler ServicesDiscovered;
		public event EventHandler<CharacteristicReadEventArgs> CharacteristicChanged;

		public GattCallback(Adapter adapter)
		{
			_adapter = adapter;
		}

		public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
		{
			_adapter.OnConnectionStateChange(gatt, status, newState);
		}

		public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
		{
			ServicesDiscovered?.Invoke(gatt, EventArgs.Empty);
		}

		public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value, GattStatus status)
		{
			_adapter.OnCharacteristicRead(new CharacteristicReadEventArgs { Characteristic = Received(gatt, characteristic, value) });
		}

		public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
		{
			_adapter.OnCharacteristicWritten(new WriteEventArgs { Characteristic = new Characteristic(characteristic, gatt, _adapter) });
		}

		public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
		{
			var e = new CharacteristicReadEventArgs { Characteristic = Received(gatt, characteristic, value) };
			CharacteristicChanged?.Invoke(this, e);
			_adapter.OnCharacteristicChanged(e);
		}

		/// <summary>
		/// The value arrives as an argument (Android 13 on); it goes into a detached copy of the
		/// characteristic, so a listener that reads Value later still gets this value and not a
		/// later one.
		/// </summary>
		Characteristic Received(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, byte[] value)
		{
			var received = new BluetoothGattCharacteristic(characteristic.Uuid, characteristic.Properties, 0);
			received.SetValue(value);
			return new Characteristic(received, gatt, _adapter);
		}
	}
}
