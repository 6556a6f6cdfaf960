/*
 * Holds device lifetime counters, read either from a 16-byte response or from a
 * semicolon-separated line with the same six fields in the same order.
 */
using System;

namespace Zalrevel.NeoBeat
{
    public class LifeTimeData
    {
        public Int16 LatestError { get; }
        public Int32 AccumulatedClinicalRunTime { get; }
        public Int32 AccumulatedTimeOnPatient { get; }
        public Int16 NumberOfInacivityTimeouts { get; }
        public Int16 NumberOfExitsDueToChargeMode { get; }
        public Int16 NumberOfExitsDueToLowBatter { get; }

        public LifeTimeData(byte[] response)
        {
            // Layout: bytes 0–1 hold the latest error, 2–5 and 6–9 two 32-bit times, then three
            // 16-bit counters at 10, 12 and 14.
            LatestError = BitConverter.ToInt16(response, 0);
            AccumulatedClinicalRunTime = BitConverter.ToInt32(response, 2);
            AccumulatedTimeOnPatient = BitConverter.ToInt32(response, 6);
            NumberOfInacivityTimeouts = BitConverter.ToInt16(response, 10);
            NumberOfExitsDueToChargeMode = BitConverter.ToInt16(response, 12);
            NumberOfExitsDueToLowBatter = BitConverter.ToInt16(response, 14);
        }

        public LifeTimeData(string csv)
        {
            // Only ';' is accepted here, so a comma-separated line fails to parse.
            var words = csv.Split(';');
            LatestError = Int16.Parse(words[0]);
            AccumulatedClinicalRunTime = Int32.Parse(words[1]);
            AccumulatedTimeOnPatient = Int32.Parse(words[2]);
            NumberOfInacivityTimeouts = Int16.Parse(words[3]);
            NumberOfExitsDueToChargeMode = Int16.Parse(words[4]);
            NumberOfExitsDueToLowBatter = Int16.Parse(words[5]);
        }
    }
}
