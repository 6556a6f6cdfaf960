using System;

using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Commands
{
    /// <summary>
    /// Test-mode commands use 0x30xx for actions, 0x40xx for measurements (these are read-style,
    /// ending in 1), and 0x50xx for LED and activation tests.
    /// </summary>
    public class TestCommands
    {
        // C01: Enter Test Mode & enables sensors
        public static Command<bool> EnterTestMode = new Command<bool>(0x3000, 0x3002, "Enter test mode and enables sensors");

        // C02: Exit Test mode (resume normal operation)
        public static Command<bool> ExitTestMode = new Command<bool>(0x3010, 0x3012, "Exit test mode (resume normal operation)");

        // C03: PerformPOST 
        public static Command<PostErrorList> PerformPost = new Command<PostErrorList>(0x3020, 0x3022, "Perform POST check (as in Clinical or Charge mode)");

        // C04: Delete All Data Episodes (Clean up)
        public static Command<bool> DeleteAllDataEpisodes = new Command<bool>(0x3030, 0x3032, "Delete all episodes (clean-up)");

        // C06: Delete Error Log (Clean up)
        public static Command<bool> DeleteErrorLog = new Command<bool>(0x3040, 0x3042, "Delete error log (clean-up)");

        // NeoBeat C07: Delete All Bluetooth Bonds
        public static Command<bool> DeleteBluetoothBonds = new Command<bool>(0x30A0, 0x30A2, "Delete all bluetooth bonds");

        // C08: Reset device lifetime data
        public static Command<bool> ResetDeviceLifetimeData = new Command<bool>(0x3050, 0x3052, "Reset device lifetime data");

        // NeoBeat C09: Shutdown (power off completely!)
        public static Command<bool> Shutdown = new Command<bool>(0x3060, 0x3062, "Shutdown - power off completely");

        // C10: Perform accelerometer self-test
        public static Command<bool> PerformAccelerometerSelfTest = new Command<bool>(0x3070, 0x3072, "Perform accelerometer self-test");

        // C11 Disable radio for stated number of minutes (max 10)
        public static Command<byte> DisableRadionNMinutes = new Command<byte>(0x3080, 0x3082, "Disable radio for <minutes> minutes, and exit test mode.");

        // C14 Measure ECG_min and ECG_max over 3 seconds            
        public static Command<ECGMeasurement> MeasureECGFor3Seconds = new Command<ECGMeasurement>(0x4001, 0x4002, "Measure ECG min and max value over 3 sec");

        // C15 Measure impedance average from 0.5 sec sample          
        public static Command<Int16> MeasureImpedanceForPoint5Seconds = new Command<Int16>(0x4011, 0x4012, "Measure average impedance value over 0.5 sec");

        // C16 Get current parametrized data
        public static Command<HeartRateParametrized> GetCurrentParametrizedData = new Command<HeartRateParametrized>(0x4021, 0x4022, "Get current parameterized/slow data");

        // C17 Get Battery Voltage and External Power present indication
        public static Command<BatteryVoltageAndExtPowerStatus> GetBatteryVoltageAndPowerIndicator = new Command<BatteryVoltageAndExtPowerStatus>(0x4031, 0x4032, "Get battery voltage and external power present indication");

        // C18 Get Light Sensor Output (Illuminance)
        public static Command<UInt32> GetLightSensorOutput = new Command<UInt32>(0x4041, 0x4042, "Get light sensor output (illuminance)");

        // B05 Set LED Matrix GUI State
        public static Command<byte> SetLEDMatrixGui = new Command<byte>(0x5000, 0x5002, "Set LED matrix GUI screen");

        // B06 Set LEDs status
        public static Command<byte> SetStatusAndWarningLED = new Command<byte>(0x5010, 0x5012, "Set status/warning LEDs");

        // B07 Set LED intensity
        public static Command<byte> SetLEDIntensity = new Command<byte>(0x5020, 0x5022, "Set LED intensity <percentage>");

        // B08 Test Motion Activation, Timeout 10 s
        public static Command<bool> TestMotionActivation = new Command<bool>(0x5030, 0x5032, "Test motion activation.  When motion is detected, LED matrix is lit up for 2 seconds. Timeout 10 s.");

        // B09 Test Biopotential Activation, Timeout 10 s
        public static Command<bool> TestPatientContact = new Command<bool>(0x5040, 0x5042, "Test patient contact (impedance).  When patient contact is detected, LED matrix is lit up for 2 seconds. Timeout 10 s.");

        // B10 Test Ambient Light Threshold, Timeout 10 s
        public static Command<bool> TestDarknessDetection = new Command<bool>(0x5050, 0x5052, "Test darkness detection (light sensor). When light below 'Deep Sleep light intensity threshold' is detected, LED matrix is lit up for 2 seconds. Timeout 10 s.");
    }
}
