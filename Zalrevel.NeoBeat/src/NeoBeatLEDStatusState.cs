namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// This enum is byte-backed for SetStatusAndWarningLED. Each value picks one icon combination
    /// rather than acting as a bit flag; 0x06 is the red-and-green case.
    /// </summary>
    public enum NeoBeatLEDStatusState : byte
    {
        /// <summary>
        /// All LED status icons off
        /// </summary>
        AllOff = 0x00,
        /// <summary>
        /// All LED status icons on
        /// </summary>
        AllOn = 0x01,
        /// <summary>
        /// LED status icon for 'Error'
        /// </summary>
        Error = 0x02,
        /// <summary>
        /// LED status icon for'Bluetooth'
        /// </summary>
        Bluetooth = 0x03,
        /// <summary>
        /// LED status icon for'Battery Low' - (red)
        /// </summary>
        BatteryRed = 0x04,
        /// <summary>
        /// LED status icon for'Battery Ok'  - (green)
        /// </summary>
        BatteryGreen = 0x05,
        /// <summary>
        /// LED status icons for'Battery Low'  (red) and 'Battery Ok'  (green)
        /// </summary>
        BatteryRedAndGreen = 0x06
    }
}
