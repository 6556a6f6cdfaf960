/*
 * Reads four signed 16-bit values from a response buffer: energy at offset, then X, Y and Z at
 * offset+2, +4 and +6, so eight bytes are needed from offset.
 */
using System;

namespace Zalrevel.NeoBeat
{
    public class AccelerationDataParametrized
    {
        public int accelerationEnergy { get; set; }
        public int accelerationX { get; set; }
        public int accelerationY { get; set; }
        public int accelerationZ { get; set; }

        public AccelerationDataParametrized(byte[] response, int offset = 0)
        {
            accelerationEnergy = BitConverter.ToInt16(response, offset);
            accelerationX = BitConverter.ToInt16(response, 2 + offset);
            accelerationY = BitConverter.ToInt16(response, 4 + offset);
            accelerationZ = BitConverter.ToInt16(response, 6 + offset);
        }
    }
}
