using System;
using System.Threading.Tasks;
using NeoBeat.ViewComponents;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow
{
    /// <summary>
    /// Base of the configuration and test rows: one row of CommandRowHeight that talks to a device
    /// with the given firmware. A row with a pending change sets WriteCommand; the page's view
    /// model runs it when the configuration is saved.
    /// </summary>
    public abstract class CommandRow : TouchableStackLayout
    {
        public static double CommandRowHeight = App.IsPhone ? 48 : 64;

        public Version FirmwareVersion { get; }

        public Func<Task> WriteCommand { get; set; }

        protected CommandRow(Version firmwareVersion)
        {
            FirmwareVersion = firmwareVersion;
        }

        public abstract void ConfigureLayout();
    }
}
