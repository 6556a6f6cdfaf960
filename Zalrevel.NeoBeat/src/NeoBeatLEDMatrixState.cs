namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// This enum is byte-backed to match the byte argument of SetLEDMatrixGui. Values from 0x00 to
    /// 0x05 are sent to the device as they stand.
    /// </summary>
    public enum NeoBeatLEDMatrixState : byte
    {
        /// <summary>
        /// All LEDs off
        /// </summary>
        AllOff = 0x00,
        /// <summary>
        /// All LEDs on
        /// </summary>
        AllOn = 0x01,
        /// <summary>
        /// Snow storm pattern
        /// </summary>
        SnowStorm = 0x02,
        /// <summary>
        /// Question mark pattern
        /// </summary>
        QuestionMark = 0x03,
        /// <summary>
        /// Numbers counting pattern
        /// </summary>
        NumbersCounting = 0x04,
        /// <summary>
        /// Numbers counting noisy pattern
        /// </summary>
        NumbersCountingNoisy = 0x05
    }
}
