/*
 * Hands out one Bluetooth LE adapter, created on first request with low-latency scanning, and
 * shared through a static field.
 */
using Zalrevel.BLE;
using Zalrevel.BLE.Droid;
using Zalrevel.NeoBeat.Forms;
using System.Collections.Generic;

namespace NeoBeat.Droid.DependencyService
{
    public class AdapterProvider : IAdapterProvider
    {
        private static Adapter _adapter;

        public IAdapter GetCurrentAdapter(List<string> scanFilterNameList)
        {
            // Only the first caller's filter list is used; later calls get the same adapter
            // whatever list they pass.
            if (_adapter == null)
            {
                _adapter = new Adapter(global::Android.Bluetooth.LE.ScanMode.LowLatency, scanFilterNameList);
            }

            return _adapter;
        }
    }
}
