/*
 * Data kinds numbered 0 to 3 by default; Unknown is fixed at 999.
 */
namespace Zalrevel.NeoBeat.Files
{
    public enum FileType
    {
        Acceleration,
        ECG,
        Parametrized,
        Event,
        Unknown = 999
    }
}
