using System.ComponentModel;
using Zalrevel.NeoBeat.Forms;

namespace NeoBeat.VisibleNeoBeat
{
    /// <summary>
    /// One row of the device list: the discovered device plus what the phone knows about it
    /// (alias, link, connect and firmware state). Rows bind to "DiscoveredNeobeat.X" too, so
    /// replacing DiscoveredNeobeat notifies that path.
    /// </summary>
    public class NeoBeatViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private DiscoveredNeobeatViewModel _discoveredNeobeat;
        private string _alias;
        private bool _isConnecting;
        private bool _firmwareUpdateIsAvailable;
        private bool _hasBeenLinked;

        public DiscoveredNeobeatViewModel DiscoveredNeobeat
        {
            get => _discoveredNeobeat;
            set
            {
                if (_discoveredNeobeat is INotifyPropertyChanged old) old.PropertyChanged -= DiscoveredNeobeatChanged;
                _discoveredNeobeat = value;
                if (_discoveredNeobeat is INotifyPropertyChanged now) now.PropertyChanged += DiscoveredNeobeatChanged;
                Notify(nameof(DiscoveredNeobeat), nameof(SerialNumber), nameof(IsLinkedNotInRange));
            }
        }

        public string SerialNumber => DiscoveredNeobeat?.SerialNumber;

        public string Alias
        {
            get => _alias;
            set { _alias = value; Notify(nameof(Alias), nameof(AliasIsSet)); }
        }

        public bool AliasIsSet => !string.IsNullOrEmpty(Alias);

        public bool IsConnecting
        {
            get => _isConnecting;
            set { _isConnecting = value; Notify(nameof(IsConnecting)); }
        }

        public bool FirmwareUpdateIsAvailable
        {
            get => _firmwareUpdateIsAvailable;
            set { _firmwareUpdateIsAvailable = value; Notify(nameof(FirmwareUpdateIsAvailable)); }
        }

        /// <summary>True once this phone has bonded with the device; false after a failed link.</summary>
        public bool HasBeenLinked
        {
            get => _hasBeenLinked;
            set { _hasBeenLinked = value; Notify(nameof(HasBeenLinked), nameof(IsLinkedNotInRange)); }
        }

        /// <summary>A linked device that has left the charging stand: its row is greyed out.</summary>
        public bool IsLinkedNotInRange => HasBeenLinked && DiscoveredNeobeat != null && DiscoveredNeobeat.IsNotOnStand;

        private void DiscoveredNeobeatChanged(object sender, PropertyChangedEventArgs e)
        {
            Notify(nameof(SerialNumber), nameof(IsLinkedNotInRange));
        }

        private void Notify(params string[] names)
        {
            foreach (var name in names)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
