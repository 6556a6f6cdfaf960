/*
 * Wraps an Android GATT descriptor, exposing its UUID as a Guid and a display name that is looked
 * up once from KnownDescriptors and then cached.
 */
using System;

namespace Zalrevel.BLE.Droid
{
    public class Descriptor : IDescriptor
    {
        protected Android.Bluetooth.BluetoothGattDescriptor _nativeDescriptor;
        protected string _name;

        public object NativeDescriptor
        {
            get { return _nativeDescriptor; }
        }

        public Guid ID
        {
            // ParseExact with "d" accepts only the hyphenated 36-character form; any other text
            // throws.
            get { return Guid.ParseExact(_nativeDescriptor.Uuid.ToString(), "d"); }
        }

        public string Name
        {
            get
            {
                if (_name == null)
                {
                    _name = KnownDescriptors.Lookup(ID).Name;
                }

                return _name;
            }
        }

        public Descriptor(Android.Bluetooth.BluetoothGattDescriptor nativeDescriptor)
        {
            _nativeDescriptor = nativeDescriptor;
        }
    }
}
