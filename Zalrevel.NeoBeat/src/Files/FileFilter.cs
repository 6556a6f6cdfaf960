/*
 * Bit 0x02 set means not deleted; bit 0x01 set means never transferred.
 */
namespace Zalrevel.NeoBeat.Files
{
    public enum FileFilter
    {
        NeverTransferredNotDeleted = 0x03,
        TransferredNotDeleted = 0x02,
        NeverTransferredDeleted = 0x01,
        TransferredDeleted = 0x00
    }
}
