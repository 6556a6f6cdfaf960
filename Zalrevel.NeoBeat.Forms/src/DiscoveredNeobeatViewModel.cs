using System;
using Zalrevel.BLE;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// A NeoBeat heard by the Discoverer, as its latest advertisement describes it. The Discoverer
    /// keeps one per device and updates it as advertisements come in.
    /// </summary>
    public class DiscoveredNeobeatViewModel : FormsNotifyPropertyChanged
    {
        string _alias;
        int _rssi;
        bool _connected;
        bool _isOnStand;
        int _numberOfUnreadEpisodes;
        Version _firmwareVersion;

        /// <param name="advertisement">The NeoBeat manufacturer data, or null (a device in DFU mode has none).</param>
        internal DiscoveredNeobeatViewModel(IDevice device, int rssi, NeoBeatAdvertisementPackage advertisement)
        {
            Device = device;
            Id = device.ID;
            IsInDfuMode = global::Zalrevel.NeoBeat.BLE.IsNeoBeatInDfuMode(device.Name);
            // Padding (NUL or space) of the 10 serial bytes is dropped; no advertisement gives "".
            SerialNumber = advertisement?.SerialNumber.TrimEnd('\0', ' ') ?? "";
            Update(rssi, advertisement);
        }

        public IDevice Device { get; }
        public Guid Id { get; }
        public string SerialNumber { get; }
        public bool IsInDfuMode { get; }
        public bool IsNotInDfuMode => !IsInDfuMode;

        public string Alias
        {
            get => _alias;
            set { _alias = value; NotifyPropertyChanged(); }
        }

        public int Rssi
        {
            get => _rssi;
            private set { if (_rssi != value) { _rssi = value; NotifyPropertyChanged(); } }
        }

        /// <summary>Set by ChargingNeoBeat while it holds a link to the device.</summary>
        public bool Connected
        {
            get => _connected;
            internal set { if (_connected != value) { _connected = value; NotifyPropertyChanged(); } }
        }

        /// <summary>The advertised mode is Charging.</summary>
        public bool IsOnStand
        {
            get => _isOnStand;
            private set
            {
                if (_isOnStand == value) return;
                _isOnStand = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(IsNotOnStand));
            }
        }

        public bool IsNotOnStand => !IsOnStand;

        /// <summary>Advertised only on the stand; 0 otherwise.</summary>
        public int NumberOfUnreadEpisodes
        {
            get => _numberOfUnreadEpisodes;
            private set
            {
                if (_numberOfUnreadEpisodes == value) return;
                _numberOfUnreadEpisodes = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(HasUnreadEpisodes));
                NotifyPropertyChanged(nameof(HasReadEpisodes));
            }
        }

        public bool HasUnreadEpisodes => NumberOfUnreadEpisodes > 0;
        public bool HasReadEpisodes => !HasUnreadEpisodes;

        /// <summary>The advertised firmware, or null when the device does not advertise one.</summary>
        public Version FirmwareVersion
        {
            get => _firmwareVersion;
            private set { if (_firmwareVersion != value) { _firmwareVersion = value; NotifyPropertyChanged(); } }
        }

        internal void Update(int rssi, NeoBeatAdvertisementPackage advertisement)
        {
            Rssi = rssi;
            IsOnStand = advertisement?.Mode == NeoBeatMode.Charging;
            NumberOfUnreadEpisodes = advertisement?.UnreadEpisodes ?? 0;
            FirmwareVersion = advertisement?.FirmwareVersion;
        }

        public override string ToString() => $"{SerialNumber} ({Id})";
    }
}
