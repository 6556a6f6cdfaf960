/*
 * Declares the device configuration commands as static fields, each built from two numeric codes,
 * a text label and a value type. Each setting takes its own 0x10-wide block starting at 0x1000.
 * Within a setting's Get and Set pair, the Get field's first code ends in 1 and the Set field's
 * ends in 0. Both fields of a pair share a second code ending in 2. The field initializers run
 * before any of these fields is first read, so every command exists before it is used.
 */
using System;

using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Commands
{
    /// <summary>
    /// Holds no instance state; callers read the fields directly, for example
    /// ConfigCommands.GetFirmware, without creating an object.
    /// </summary>
    public class ConfigCommands
    {
        /// <summary>
        /// Has no Get partner: its first code 0x1000 ends in 0 like the Set fields, and its second
        /// code is 0x1002, at the bottom of the configuration range.
        /// </summary>
        public static Command<bool> SetDefaultConfigurationValues = new Command<bool>(0x1000, 0x1002, "Set default configuration values");

        // C05: Firmware
        public static Command<Version> GetFirmware = new Command<Version>(0x1011, 0x1012, "Firmware version");

        // C13: RTC Time in UTC 32 bit
        public static Command<DateTime> GetRTCDateTime = new Command<DateTime>(0x1021, 0x1022, "Get Device time (UTC)");
        /// <summary>
        /// SetRTCDateTime (0x1020) and GetRTCDateTime (0x1021) both use 0x1022 as their second
        /// code, so only the first code tells the read apart from the write.
        /// </summary>
        public static Command<DateTime> SetRTCDateTime = new Command<DateTime>(0x1020, 0x1022, "Set Device time (UTC)");


        //C16 Modified EAN-13 (GTIN) Code (128 bit(= 16 ASCII chars))

        public static Command<string> GetGTIN = new Command<string>(0x1041, 0x1042, "Get GTIN");
        /// <summary>
        /// The GTIN, serial number and FCC ID pairs all carry string values and take the
        /// consecutive blocks 0x1040, 0x1050 and 0x1060.
        /// </summary>
        public static Command<string> SetGTIN = new Command<string>(0x1040, 0x1042, "Set GTIN");

        // C17: "SERIAL NUMBER " 16 
        public static Command<string> GetSerialNumber = new Command<string>(0x1051, 0x1052, "Get Serial Number");
        public static Command<string> SetSerialNumber = new Command<string>(0x1050, 0x1052, "Set Serial Number");


        //C18: FCC ID (Federal Communications Commission) (128 bit (16 ASCII chars))
        public static Command<string> GetFCCId = new Command<string>(0x1061, 0x1062, "Get FCC ID");
        public static Command<string> SetFCCId = new Command<string>(0x1060, 0x1062, "Set FCC ID");


        // C20: LiveStreamingEnabled
        public static Command<bool> GetLiveStreamingEnabled = new Command<bool>(0x1071, 0x1072, "Get LiveStreamingEnabled");
        /// <summary>
        /// The live streaming and research storage flags are bool-typed pairs in the blocks 0x1070
        /// and 0x1080.
        /// </summary>
        public static Command<bool> SetLiveStreamingEnabled = new Command<bool>(0x1070, 0x1072, "Set LiveStreamingEnabled");

        // C21:  ResearchStorageModeEnabled 
        public static Command<bool> GetResearchStorageModeEnabled = new Command<bool>(0x1081, 0x1082, "Get ResearchStorageModeEnabled");
        public static Command<bool> SetResearchStorageModeEnabled = new Command<bool>(0x1080, 0x1082, "Set ResearchStorageModeEnabled");

        // C22:  HeartRateDisplayUpdateInterval 
        public static Command<byte> GetHeartRateDisplayUpdateInterval = new Command<byte>(0x1091, 0x1092, "Get HeartRateDisplayUpdateInterval");
        /// <summary>
        /// Typed byte, so the interval these fields carry is limited to 0 to 255.
        /// </summary>
        public static Command<byte> SetHeartRateDisplayUpdateInterval = new Command<byte>(0x1090, 0x1092, "Set HeartRateDisplayUpdateInterval");

        // C24: InactivityTimeBeforeEndOfEpisodeFirstPatient
        public static Command<Int16> GetInactivityTimeBeforeEndOfEpisodeFirstPatient = new Command<Int16>(0x10A1, 0x10A2, "Get InactivityTimeBeforeEndOfEpisodeFirstPatient");
        /// <summary>
        /// The Int16 settings in this file carry values from -32768 to 32767: both inactivity
        /// times, the minimum keep time, the battery voltage thresholds and the motion threshold.
        /// </summary>
        public static Command<Int16> SetInactivityTimeBeforeEndOfEpisodeFirstPatient = new Command<Int16>(0x10A0, 0x10A2, "Set InactivityTimeBeforeEndOfEpisodeFirstPatient");

        // C25:  MinimumKeepEpisodeFileTime
        public static Command<Int16> GetMinimumKeepEpisodeFileTime = new Command<Int16>(0x10B1, 0x10B2, "Get MinimumKeepEpisodeFileTime");
        public static Command<Int16> SetMinimumKeepEpisodeFileTime = new Command<Int16>(0x10B0, 0x10B2, "Set MinimumKeepEpisodeFileTime");

        // C26:  HeartRateAverageBufferLength 
        public static Command<byte> GetHeartRateAverageBufferLength = new Command<byte>(0x10C1, 0x10C2, "Get HeartRateAverageBufferLength");
        /// <summary>
        /// Uses the block 0x10C0; the next setting in the listing, C28, skips ahead to 0x1160 and
        /// leaves 0x10C0 through 0x10D0 in order for C29 and C30.
        /// </summary>
        public static Command<byte> SetHeartRateAverageBufferLength = new Command<byte>(0x10C0, 0x10C2, "Set HeartRateAverageBufferLength");

        // C28: ECGWaveformStorageRate 
        public static Command<bool> GetECGWaveformStorageRate = new Command<bool>(0x1161, 0x1162, "Get ECG Waveform Storage Rate");
        /// <summary>
        /// Its block 0x1160 comes after the 0x1150 block used by C39, so the order of the codes
        /// does not follow the order of the C numbers in the comments.
        /// </summary>
        public static Command<bool> SetECGWaveformStorageRate = new Command<bool>(0x1160, 0x1162, "Set ECG Waveform Storage Rate");

        // C29: ECGAmplitudeSensitivity 
        public static Command<float> GetECGAmplitudeSensitivity = new Command<float>(0x10D1, 0x10D2, "Get ECG Amplitude Sensitivity");
        /// <summary>
        /// The two ECG sensitivity pairs carry float values in the blocks 0x10D0 and 0x10E0.
        /// </summary>
        public static Command<float> SetECGAmplitudeSensitivity = new Command<float>(0x10D0, 0x10D2, "Set ECG Amplitude Sensitivity");

        // C30: ECGAccelerationSensitivity 
        public static Command<float> GetECGAccelerationSensitivity = new Command<float>(0x10E1, 0x10E2, "Get ECG Acceleration Sensitivity");
        public static Command<float> SetECGAccelerationSensitivity = new Command<float>(0x10E0, 0x10E2, "Set ECG Acceleration Sensitivity");

        // C32: DeepSleepLightTreshold 
        public static Command<UInt32> GetDeepSleepLightTreshold = new Command<UInt32>(0x10F1, 0x10F2, "Get DeepSleepLightTreshold");
        /// <summary>
        /// The two light thresholds carry UInt32 values, from 0 to 4294967295, in the blocks 0x10F0
        /// and 0x1100.
        /// </summary>
        public static Command<UInt32> SetDeepSleepLightTreshold = new Command<UInt32>(0x10F0, 0x10F2, "Set DeepSleepLightTreshold");

        // C33: DeepSleepWakeLightTreshold 
        public static Command<UInt32> GetDeepSleepWakeLightTreshold = new Command<UInt32>(0x1101, 0x1102, "Get DeepSleepWakeLightTreshold");
        public static Command<UInt32> SetDeepSleepWakeLightTreshold = new Command<UInt32>(0x1100, 0x1102, "Set DeepSleepWakeLightTreshold");

        // C34: CriticalBatteryVoltageTreshold 
        public static Command<Int16> GetCriticalBatteryVoltageTreshold = new Command<Int16>(0x1111, 0x1112, "Get CriticalBatteryVoltageTreshold");
        /// <summary>
        /// The critical threshold (0x1110) sits one block below the low threshold (0x1120); both
        /// are Int16.
        /// </summary>
        public static Command<Int16> SetCriticalBatteryVoltageTreshold = new Command<Int16>(0x1110, 0x1112, "Set CriticalBatteryVoltageTreshold");

        // C35: LowBatteryVoltageTreshold 
        public static Command<Int16> GetLowBatteryVoltageTreshold = new Command<Int16>(0x1121, 0x1122, "Get LowBatteryVoltageTreshold");
        public static Command<Int16> SetLowBatteryVoltageTreshold = new Command<Int16>(0x1120, 0x1122, "Set LowBatteryVoltageTreshold");

        // C36: MaxLEDIntensityLevel 
        public static Command<byte> GetMaxLEDIntensityLevel = new Command<byte>(0x1131, 0x1132, "Get MaxLEDIntensityLevel");
        /// <summary>
        /// Typed byte, so the level these fields carry is limited to 0 to 255.
        /// </summary>
        public static Command<byte> SetMaxLEDIntensityLevel = new Command<byte>(0x1130, 0x1132, "Set MaxLEDIntensityLevel");

        // C37: MotionActivateTreshold
        public static Command<Int16> GetMotionActivateTreshold = new Command<Int16>(0x1141, 0x1142, "Get MotionActivateTreshold");
        public static Command<Int16> SetMotionActivateTreshold = new Command<Int16>(0x1140, 0x1142, "Set MotionActivateTreshold");

        // C39: InactivityTimeBeforeEndOfEpisodeAnyPatient
        public static Command<Int16> GetInactivityTimeBeforeEndOfEpisodeAnyPatient = new Command<Int16>(0x1151, 0x1152, "Get InactivityTimeBeforeEndOfEpisodeAnyPatient");
        public static Command<Int16> SetInactivityTimeBeforeEndOfEpisodeAnyPatient = new Command<Int16>(0x1150, 0x1152, "Set InactivityTimeBeforeEndOfEpisodeAnyPatient");

        /// <summary>
        /// Stands apart at 0x1F00/0x1F02, well above the 0x1000 to 0x1162 range used by the
        /// individual settings.
        /// </summary>
        public static Command<bool> CommitConfigData = new Command<bool>(0x1F00, 0x1F02, "CommitConfigData");

    }
}
