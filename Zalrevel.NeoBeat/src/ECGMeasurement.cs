/*
 * Holds a low and a high ECG value, read as signed 16-bit numbers from bytes 0–1 and 2–3 of a
 * response.
 */
using Zalrevel.NeoBeat.Commands;
using System;

namespace Zalrevel.NeoBeat
{
    public class ECGMeasurement
    {
        public int LowValue { get; }
        public int HighValue { get; }

        public ECGMeasurement(byte[] response)
        {
            LowValue = BitConverter.ToInt16(response, 0);
            HighValue = BitConverter.ToInt16(response, 2);
        }

        public override string ToString()
        {
            return $"Low: {LowValue}, High: {HighValue}";
        }
    }
}
