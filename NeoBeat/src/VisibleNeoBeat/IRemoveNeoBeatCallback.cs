/*
 * Callback contract asking its implementer to remove a NeoBeat identified by serial number.
 */
namespace NeoBeat.VisibleNeoBeat
{
    public interface IRemoveNeoBeatCallback
    {
        void RemoveNeoBeat(string serialNumber);
    }
}
