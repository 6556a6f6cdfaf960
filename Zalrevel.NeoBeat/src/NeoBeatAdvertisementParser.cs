/*
 * Reads fields of a NeoBeat advertisement from fixed positions after offset: the mode at 3,
 * mode-dependent data at 4–5, a ten-byte UTF-8 serial at 6–15 and four firmware version bytes at
 * 16–19.
 */
using System;
using System.Text;

namespace Zalrevel.NeoBeat
{
    public static class NeoBeatAdvertisementParser
    {
        #region original advertisement getters
        /// <summary>
        /// Reads the mode byte at offset+3. A record shorter than offset+6 gives Unknown, so the
        /// later reads of bytes 4 and 5 stay in range.
        /// </summary>
        public static NeoBeatMode GetModus(byte[] scanRecord, int offset)
        {
            if (scanRecord == null || scanRecord.Length < 6 + offset)
            {
                return NeoBeatMode.Unknown;
            }
            byte b = scanRecord[3 + offset];
            switch (b)
            {
                case 1:
                    return NeoBeatMode.Charging;
                case 2:
                    return NeoBeatMode.Clinical;
                default:
                    return NeoBeatMode.Unknown;
            }
        }

        internal static NeoBeatSignalQuality GetSignalQuality(byte[] scanRecord, int offset)
        {
            // Casting through sbyte makes the byte signed before the enum cast, so 0xFF maps to
            // -1.
            return (NeoBeatSignalQuality)(sbyte)scanRecord[5 + offset];
        }

        internal static byte HeartRate(byte[] scanRecord, int offset)
        {
            // Shifting right and then left clears the lowest bit, e.g. 75 becomes 74.
            return (byte)(scanRecord[5 + offset] >> 1 << 1);
        }

        internal static ushort GetUnreadEpisodes(byte[] scanRecord, int offset)
        {
            // Bytes 4 and 5 together form the unread count.
            return BitConverter.ToUInt16(scanRecord, 4 + offset);
        }

        internal static byte GetHeartRate(byte[] scanRecord, int offset)
        {
            // Used in Clinical mode; in Charging this byte is part of the unread count.
            return scanRecord[4 + offset];
        }

        internal static string GetSerialNumber(byte[] scanRecord, int offset)
        {
            if (scanRecord == null || scanRecord.Length < 16 + offset)
            {
                return "";
            }
            return Encoding.UTF8.GetString(scanRecord, 6 + offset, 10);
        }

        internal static Version GetFirmwareVersion(byte[] scanRecord, int offset)
        {
            if (scanRecord == null || scanRecord.Length < 20 + offset)
            {
                return null;
            }
            string versionText = $"{scanRecord[16 + offset]}.{scanRecord[17 + offset]}.{scanRecord[18 + offset]}.{scanRecord[19 + offset]}";
            if (!versionText.Equals("0.0.0.0"))
            {
                return new Version(versionText);
            }
            return null;
        }
        #endregion


    }
}
