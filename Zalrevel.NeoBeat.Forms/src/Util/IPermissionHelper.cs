using System.Threading.Tasks;

namespace Zalrevel.NeoBeat.Forms.Util
{
    /// <summary>
    /// Asks the platform for permissions; each task completes with true when granted (or enabled).
    /// </summary>
    public interface IPermissionHelper
    {
        Task<bool> CheckBluetoothEnabledAsync();
        Task<bool> CheckForBluetoothPermissionAsync();
        Task<bool> CheckStoragePermissionAsync();
    }
}
