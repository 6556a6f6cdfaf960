/*
 * Codes for device error events; the value 0x09 is skipped, and EmptyLog is 0xFF, apart from the
 * error codes 0x01 to 0x0B.
 */
namespace Zalrevel.NeoBeat.Files
{
    public enum EventId
    {
        AccMeterComError = 0x01,
        LightSensorComError = 0x02,
        LedDriverComError = 0x03,
        PostError = 0x04,

        ResetDueToAppError = 0x05,
        ResetDueToWatchDogTimeout = 0x06,
        ResetDueToHardfault = 0x07,

        LowBatteryError = 0x08,
        EmptyBatteryError = 0x0A,
        EcgAnalogRailingError = 0x0B,

        EmptyLog = 0xFF
    }
}
