namespace Zalrevel.NeoBeat
{
    /// <summary>
    /// Signal quality (latest measurement): 
    /// 2 = OK – Green,
    /// 1 = Questionable (or MOTION or No Heart Rate Measurement) – Yellow,
    /// 0 = Poor – Red,
    /// -1 = Report also motion (STATUS), 
    /// -2 = Device OFF (no contact with the patient)  
    /// </summary>
    public enum NeoBeatSignalQuality
    {
        /// <summary>
        /// Negative values are states, not quality grades, so a check like "quality &gt; 0" leaves
        /// out Motion and Off on purpose.
        /// </summary>
        OK = 2,
        Questionable = 1,
        Poor = 0,
        Motion = -1,
        Off = -2
    }
}
