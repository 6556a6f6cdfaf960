/*
 * POST check categories numbered 0 to 7 by default, with Unknown last at 8.
 */
namespace Zalrevel.NeoBeat
{
    public enum PostErrorName
    {
        Program,
        Calibration,
        DataMemory,
        RTCCrystal,
        DisplayDriver,
        Accelerometer,
        LightSensor,
        EcgAnalogSignalChain,
        Unknown
    }
}
