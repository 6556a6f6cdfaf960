/*
 * Status byte values; NoMoreFiles is 0, far below the other three.
 */
namespace Zalrevel.NeoBeat.Files
{
    public enum FileStatus
    {
        Deleted = 252, // 0xFC
        Transferred = 254, // 0xFE
        NeverTransferred = 255, // 0xFF
        NoMoreFiles = 0
    }
}
