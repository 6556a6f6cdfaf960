/*
 * Holds string identifiers for configuration view components. Each constant's value is exactly its
 * own name, so comparing a component id against these constants is a plain, case-sensitive string
 * match.
 */
namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    public static class ViewComponentClassId
    {
        /// <summary>
        /// Being const, these values are copied into any code that references them at build time,
        /// so changing one requires rebuilding that code too.
        /// </summary>
        public const string PowerOnSelftestButtonId = "PowerOnSelftestButtonId";
        public const string FactoryTestModeButtonId = "FactoryTestModeButtonId";
        public const string ShutdownButtonId = "ShutdownButtonId";
        public const string ErrorLogButtonId = "ErrorLogButtonId";
        public const string PowerOnTestButtonId = "PowerOnTestButtonId";
        public const string DeleteAllDataButtonId = "DeleteAllDataButtonId";
        public const string DeleteErrorLogButtonId = "DeleteErrorLogButtonId";
        public const string DeleteBLBondsButtonId = "DeleteBLBondsButtonId";
        /// <summary>
        /// The value keeps this same spelling. Comparisons use the string value, not the
        /// identifier, so the name and the value must change together.
        /// </summary>
        public const string AcclerometerTestButtonId = "AcclerometerTestButtonId";
        public const string ECGMaxMinButtonId = "ECGMaxMinButtonId";
        public const string CurrentDataButtonId = "CurrentDataButtonId";
        public const string BatteryVoltageExtPowerButtonId = "BatteryVoltageExtPowerButtonId";
        public const string LightSensorOutputButtonId = "LightSensorOutputButtonId";
        public const string LedMatrixOffButtonId = "LedMatrixOffButtonId";
        public const string LedMatrixOnButtonId = "LedMatrixOnButtonId";
        public const string LedMatrixSnowstormButtonId = "LedMatrixSnowstormButtonId";
        public const string LedMatrixQuestionmarkButtonId = "LedMatrixQuestionmarkButtonId";
        public const string LedMatrixNumbersButtonId = "LedMatrixNumbersButtonId";
        public const string LedMatrixNumbersQuestionableButtonId = "LedMatrixNumbersQuestionableButtonId";
        public const string LedWarningStatusOffButtonId = "LedWarningStatusOffButtonId";
        public const string LedWarningStatusOnButtonId = "LedWarningStatusOnButtonId";
        public const string MotionActivationButtonId = "MotionActivationButtonId";
        public const string PatientContactButtonId = "PatientContactButtonId";
        public const string DarknessDetectionButtonId = "DarknessDetectionButtonId";
        /// <summary>
        /// Unlike the others, these two lack the ButtonId suffix, but their values still equal
        /// their names.
        /// </summary>
        public const string ECGWaveformStorageRate500hz = "ECGWaveformStorageRate500hz";
        public const string ECGWaveformStorageRate250hz = "ECGWaveformStorageRate250hz";
    }
}
