/*
 * Decodes one slow-data heart-rate record from a byte buffer whose layout depends on the firmware
 * version, and converts it to and from a ten-field CSV line. GetLength gives the number of bytes
 * the byte constructor reads from offset for a given version. TimeStamp can be shifted with
 * AddTimeStampOffset, while OriginalTimeStamp keeps the value as read.
 */
using System;

namespace Zalrevel.NeoBeat
{
    public class HeartRateParametrized
    {
        public UInt16 TimeStamp { get; private set; }
        public UInt16 OriginalTimeStamp { get; private set; }
        public UInt16 HeartRate { get; }
        public Int16 SignalQuality { get; }
        public Int16 Temperature { get; }
        public UInt16 AccelerateEnergy { get; }
        public Int16 AccelerateX { get; }
        public Int16 AccelerateY { get; }
        public Int16 AccelerateZ { get; }
        public UInt16 Light { get; }

        /// <summary>
        /// Any positive signal quality counts as OK; zero and negative values do not.
        /// </summary>
        public bool SignalQualityOK { get { return SignalQuality > 0; } }

        // Slow data changed in firmware version 1.1.3.2 -> 1.1.3.4
        private static Version VersionWith16BitTempAndAccelerate = new Version("1.1.3.4");
        public static int GetLength(Version version)
        {
            if (!(version < VersionWith16BitTempAndAccelerate))
            {
                return 16;
            }
            return 14;
        }

        public HeartRateParametrized(byte[] response, Version version, int offset = 0)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version", "We need firmware version to parse slow data byte array!");
            }

            // Both layouts share bytes 0–3: a 16-bit timestamp, the heart rate byte, and signal
            // quality read as signed, so 0xFF becomes -1.
            TimeStamp = BitConverter.ToUInt16(response, offset);
            OriginalTimeStamp = TimeStamp;
            HeartRate = response[2 + offset];
            SignalQuality = (sbyte)response[3 + offset];
            // Temp and Acceleration are 16 bit since version 1.1.3.4
            if (version < VersionWith16BitTempAndAccelerate)
            {
                Temperature = (sbyte)response[4 + offset];
                AccelerateEnergy = response[5 + offset];
            }
            else
            {
                Temperature = BitConverter.ToInt16(response, 4 + offset);
                AccelerateEnergy = BitConverter.ToUInt16(response, 6 + offset);
                // Shifting offset by 2 moves X, Y, Z and light to bytes 8, 10, 12 and 14 instead
                // of 6, 8, 10 and 12.
                offset += 2;
            }
            AccelerateX = BitConverter.ToInt16(response, 6 + offset);
            AccelerateY = BitConverter.ToInt16(response, 8 + offset);
            AccelerateZ = BitConverter.ToInt16(response, 10 + offset);
            Light = BitConverter.ToUInt16(response, 12 + offset);
        }

        public override string ToString()
        {
            return $"\nTimestamp: {TimeStamp}\nHeart rate: {HeartRate}\nSignal quality: {SignalQuality}\nTemperature: {Temperature}\nAcceleration energy: {AccelerateEnergy}\nAcceleration X: {AccelerateX}\nAcceleration Y: {AccelerateY}\nAcceleration Z: {AccelerateZ}\nLight: {Light}";
        }

        public string ToCsv()
        {
            return $"{TimeStamp},{HeartRate},{SignalQuality},{Temperature},{AccelerateEnergy},{AccelerateX},{AccelerateY},{AccelerateZ},{Light},{OriginalTimeStamp}";
        }

        public string ToCsvSemiColon()
        {
            return $"{TimeStamp};{HeartRate};{SignalQuality};{Temperature};{AccelerateEnergy};{AccelerateX};{AccelerateY};{AccelerateZ};{Light};{OriginalTimeStamp}";
        }

        /// <summary>
        /// Uses comma as the separator if the line has any comma, otherwise semicolon, so output
        /// from both ToCsv and ToCsvSemiColon parses back. With only nine fields OriginalTimeStamp
        /// stays 0.
        /// </summary>
        public HeartRateParametrized(string csv)
        {
            Char separator = ';';
            if (csv.Contains(","))
            {
                separator = ',';
            }
            var words = csv.Split(separator);
            TimeStamp = UInt16.Parse(words[0]);
            HeartRate = UInt16.Parse(words[1]);
            SignalQuality = Int16.Parse(words[2]);
            Temperature = Int16.Parse(words[3]);
            AccelerateEnergy = UInt16.Parse(words[4]);
            AccelerateX = Int16.Parse(words[5]);
            AccelerateY = Int16.Parse(words[6]);
            AccelerateZ = Int16.Parse(words[7]);
            Light = UInt16.Parse(words[8]);
            if (words.Length > 9)
            {
                OriginalTimeStamp = UInt16.Parse(words[9]);
            }
        }

        /// <summary>
        /// Only TimeStamp moves. Unless checked arithmetic is enabled, the 16-bit sum wraps, e.g.
        /// 65000 plus 1000 gives 464.
        /// </summary>
        public void AddTimeStampOffset(UInt16 offset)
        {
            TimeStamp += offset;
        }
    }
}
