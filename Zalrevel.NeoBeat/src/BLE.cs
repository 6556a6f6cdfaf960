using System;

namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// Bluetooth identifiers for the device, plus firmware version thresholds that call for
    /// workarounds.
    /// </summary>
    public static class BLE
    {
        /// <summary>
        /// Compares the exact display name, case-sensitive; a null name gives false.
        /// </summary>
        public static bool IsNeoBeatInDfuMode(string deviceDisplayName)
        {
            return Names.NeoBeatInDfuMode.Equals(deviceDisplayName);
        }
        /// <summary>
        /// ~NeoBeat Slow Data Service
        /// </summary>
        public static Guid NeoBeatSlowDataService = new Guid("00002052-BF01-11E7-ABC4-CEC278B6B50A");
        /// <summary>
        /// ~NeoBeat Slow Data Characteristic
        /// </summary>
        public static Guid NeoBeatSlowDataCharacteristic = new Guid("00002006-BF01-11E7-ABC4-CEC278B6B50A");
        /// <summary>
        /// ~NeoBeat Service (Normal operation mode)
        /// </summary>
        public static Guid NeoBeatService = new Guid("00002051-BF01-11E7-ABC4-CEC278B6B50A");
        /// <summary>
        /// ~NeoBeat Command Characteristic
        /// </summary>
        public static Guid NeoBeatCommandCharacteristic = new Guid("00002004-BF01-11E7-ABC4-CEC278B6B50A");
        /// <summary>
        /// ~NeoBeat Response Characteristic
        /// </summary>
        public static Guid NeoBeatResponseCharacteristic = new Guid("00002005-BF01-11E7-ABC4-CEC278B6B50A");

        /// <summary>
        /// Every service and characteristic GUID above ends in this shared suffix; only the leading
        /// block differs.
        /// </summary>
        const string CharacteristicSuffix = "-BF01-11E7-ABC4-CEC278B6B50A";

        /// <summary>
        /// Neobeat first flashed via DFU did not restart, so BLE Bond was not possible until restart
        /// </summary>
        public static Version LastVersionToRequireShutdownAfterFlashToEnableBonding = new Version(1, 2, 6, 2);

        /// <summary>
        /// Korrekt response bytes MSB or LSB in Read File Step 2 
        /// </summary>
        public static Version LastVersionWithFileTransferBug = new Version(1, 2, 6, 3);


        /// <summary>
        /// Advertised device names used to tell normal operation apart from firmware update mode.
        /// </summary>
        public static class Names
        {
            public static string NeoBeat = "NeoBeat";

            /// <summary>
            /// NeoBeat in DFU mode, during firmware update and a few seconds after reboot
            /// </summary>
            public static string NeoBeatInDfuMode = "Dfu(NeoB)";
        }

    }
}
