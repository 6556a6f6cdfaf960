/*
 * Wraps one native GATT service, building a Characteristic for each native one once, at
 * construction; Characteristics is therefore a fixed list, while ID is parsed afresh from the
 * native UUID on every read.
 */
namespace Zalrevel.BLE.Droid
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Android.Bluetooth;

	public class Service : IService
	{
		readonly BluetoothGattService _nativeService;

		public Service(BluetoothGattService nativeService, BluetoothGatt gatt, GattCallback gattCallback, Adapter adapter)
		{
			_nativeService = nativeService;
			Characteristics = nativeService.Characteristics.Select(c => (ICharacteristic)new Characteristic(c, gatt, adapter)).ToList();
		}

		public Guid ID => Guid.Parse(_nativeService.Uuid.ToString());

		public IList<ICharacteristic> Characteristics { get; }
	}
}
