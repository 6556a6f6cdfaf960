/*
 * Keeps the main activity's window from dimming and locking by setting its KeepScreenOn flag when
 * disabled is true, and clears the flag when it is false.
 */
using Android.App;
using Android.Views;
using NeoBeat.DependencyServices;

namespace NeoBeat.Droid.DependencyService
{
    public class ScreenLockManager : IScreenLockManager
    {
        public void DisableScreenLock(bool disabled)
        {
            if (disabled)
            {
                MainActivity.Instance.Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);
            }
            else
            {
                MainActivity.Instance.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            }
        }
    }
}
