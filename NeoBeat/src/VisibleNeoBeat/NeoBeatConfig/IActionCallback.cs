/*
 * Callback contract to asynchronously pop a page and to reload configuration.
 */
using System.Threading.Tasks;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    public interface IActionCallback
    {
        Task PopPage();

        void ReloadConfiguration();
    }
}
