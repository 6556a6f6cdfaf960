/*
 * Contract taking one flag that turns screen-lock disabling on or off.
 */
namespace NeoBeat.DependencyServices
{
    public interface IScreenLockManager
    {
        void DisableScreenLock(bool disabled);
    }
}
