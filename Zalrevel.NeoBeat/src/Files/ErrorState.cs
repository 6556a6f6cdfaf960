/*
 * Two-state flag: NoError has the value 0 and Error has the value 1.
 */
namespace Zalrevel.NeoBeat.Files
{
    public enum ErrorState
    {
        NoError,
        Error
    }
}
