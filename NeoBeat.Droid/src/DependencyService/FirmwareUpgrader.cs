/*
 * Gives the firmware upgrade flow the bundled firmware version and a Nordic DFU updater for a
 * device. The version is parsed by VersionParser from the file name held in _fileName, and the
 * updater uses the raw resource with the same name. Both must be changed together when the bundled
 * firmware changes, or the reported version would not match the image sent.
 */
using System;
using Android.Content;
using Android.Widget;
using Zalrevel.BLE;
using Zalrevel.BLE.DFU;
using Zalrevel.BLE.DFU.Droid;
using Zalrevel.BLE.Droid;
using NeoBeat.DFU;

using Stream = System.IO.Stream;

namespace NeoBeat.Droid.DependencyService
{
    public class FirmwareUpgrader : IPlatformFirmwareUpgrader
    {
        private string _fileName;

        public FirmwareUpgrader()
        {
            _fileName = "fw_neb_1_2_8_26";
        }

        public Version GetLatestFirmwareVersion()
        {
            return VersionParser.GetVersionFromFileName(_fileName);
        }

        public INordicDfu GetNordicUpdater(IDevice device)
        {
            // The updater reads the bundled firmware file by its raw resource id.
            return new NordicDfu(Resource.Raw.fw_neb_1_2_8_26, device);
        }

        /// <summary>
        /// Has an empty body, so calling it has no effect.
        /// </summary>
        public void ResetAdapter(IDevice device)
        {
        }
    }
}
