/*
 * Tags for event data records, numbered 0x01 to 0x08, with UNKNOWN fixed at 255 outside that
 * range.
 */
namespace Zalrevel.NeoBeat.Files.EventData
{
    public enum EventDataType
    {
        EPISODE_START_DATE_AND_TIME = 0x01,
        DEVICE_IDENTIFIER = 0x02,
        SOFTWARE_VERSION = 0x03,
        POST_RESULT = 0x04,
        BATTERY_VOLTAGE_AT_START_OF_EPISODE = 0x05,
        BLE_COMM_STATUS = 0x06,
        TIMEOUT = 0x07,
        ECG_RATE = 0x08,
        UNKNOWN = 255
    }
}
