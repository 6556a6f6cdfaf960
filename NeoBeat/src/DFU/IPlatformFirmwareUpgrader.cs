/*
 * Platform contract that reports a latest Version, supplies an INordicDfu for an IDevice, and
 * resets per device.
 */
using Zalrevel.BLE;
using Zalrevel.BLE.DFU;
using System;


namespace NeoBeat.DFU
{
    public interface IPlatformFirmwareUpgrader
    {
        Version GetLatestFirmwareVersion();

        INordicDfu GetNordicUpdater(IDevice device);

        void ResetAdapter(IDevice device);
    }
}
