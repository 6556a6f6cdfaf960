/*
 * Wraps a three-byte power status response: an unsigned 16-bit battery voltage in millivolts from
 * bytes 0–1 and an external-power flag from byte 2, with ToString giving two labelled lines.
 */
using Zalrevel.NeoBeat.Commands;
using System;

namespace Zalrevel.NeoBeat
{
    public class BatteryVoltageAndExtPowerStatus
    {
        public int Voltage { get; }
        public bool ExternalPower { get; }

        public BatteryVoltageAndExtPowerStatus(byte[] response)
        {
            Voltage = BitConverter.ToUInt16(response, 0);
            ExternalPower = ByteParser.GetBool(response[2]);
        }

        public override string ToString()
        {
            var powerText = ExternalPower ? "Charger Connected" : "Charger not connected";
            return $"Battery voltage [mV]: {Voltage}\nExternal power: {powerText}";
        }
    }
}
