/*
 * Decodes a NeoBeat advertisement from a scan record starting at offset, reading each field
 * through NeoBeatAdvertisementParser.
 */
using System;

namespace Zalrevel.NeoBeat
{
    public class NeoBeatAdvertisementPackage
    {
        public NeoBeatMode Mode { get; private set; }
        /// <summary>
        /// Unread episodes
        /// </summary>
        public UInt16 UnreadEpisodes { get; private set; }
        /// <summary>
        /// Heart rate
        /// </summary>
        public Byte HeartRate { get; private set; }
        /// <summary>
        /// Signalt quality
        /// </summary>
        public NeoBeatSignalQuality SignalQuality { get; private set; }
        /// <summary>
        /// Serialnumber as string
        /// </summary>
        public string SerialNumber { get; private set; }
        /// <summary>
        /// Firmware version
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        public NeoBeatAdvertisementPackage(byte[] scanRecord, int offset)
        {
            Mode = NeoBeatAdvertisementParser.GetModus(scanRecord, offset);
            // Bytes 4–5 mean different things per mode: in Charging they hold the unread episode
            // count and heart rate and quality are blanked; in Clinical byte 4 is heart rate and
            // byte 5 signal quality. For Unknown, which includes null or too-short records, these
            // properties keep their defaults.
            switch (Mode)
            {
                case NeoBeatMode.Charging:
                    UnreadEpisodes = NeoBeatAdvertisementParser.GetUnreadEpisodes(scanRecord, offset);
                    HeartRate = 0; SignalQuality = NeoBeatSignalQuality.Off;
                    break;
                case NeoBeatMode.Clinical:
                    UnreadEpisodes = 0;
                    HeartRate = NeoBeatAdvertisementParser.GetHeartRate(scanRecord, offset);
                    SignalQuality = NeoBeatAdvertisementParser.GetSignalQuality(scanRecord, offset);
                    break;
            }
            // Read in every mode; the serial is empty when the record is shorter than offset+16
            // bytes and the firmware is null when shorter than offset+20.
            SerialNumber = NeoBeatAdvertisementParser.GetSerialNumber(scanRecord, offset);
            FirmwareVersion = NeoBeatAdvertisementParser.GetFirmwareVersion(scanRecord, offset);
        }
    }
}
