using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using NeoBeatGatt = Zalrevel.NeoBeat.BLE;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    /// <summary>
    /// Scans for NeoBeats (normal and DFU mode) and turns the stream of advertisements into
    /// events: a device heard for the first time (or again after it went quiet), put on or taken
    /// off the charging stand, or not heard for a few seconds. Events are raised on the
    /// synchronization context that started the scan (the main thread in the app), else on the
    /// scanner's thread.
    /// </summary>
    public class Discoverer
    {
        static readonly TimeSpan NotSeenTimeout = TimeSpan.FromSeconds(5);

        readonly object _lock = new object();
        readonly Dictionary<Guid, Sighting> _sightings = new Dictionary<Guid, Sighting>();
        IAdapter _adapter;
        Timer _staleTimer;
        SynchronizationContext _context;

        public event EventHandler<DiscoveredNeobeatViewModel> DeviceDiscovered;
        public event EventHandler<DiscoveredNeobeatViewModel> DevicePutOnChargingStand;
        public event EventHandler<DiscoveredNeobeatViewModel> DeviceNotSeenLastFewSeconds;
        public event EventHandler<DiscoveredNeobeatViewModel> DeviceRemovedFromChargingStand;

        /// <summary>Asks for the Bluetooth permission, then for Bluetooth to be on; true when both are granted.</summary>
        public async Task<bool> CheckPermissions()
        {
            var permissionHelper = DependencyService.Get<IPermissionHelper>();
            return await permissionHelper.CheckForBluetoothPermissionAsync() && await permissionHelper.CheckBluetoothEnabledAsync();
        }

        public async Task CheckPermissionsAndStartScanning()
        {
            var context = SynchronizationContext.Current;
            if (!await CheckPermissions())
            {
                Log.Info("discoverer.permissions_denied", null, nameof(Discoverer));
                return;
            }
            var adapter = DependencyService.Get<IAdapterProvider>().GetCurrentAdapter(new List<string> { NeoBeatGatt.Names.NeoBeat, NeoBeatGatt.Names.NeoBeatInDfuMode });
            lock (_lock)
            {
                StopScanningLocked();
                _context = context;
                _adapter = adapter;
                _adapter.DeviceAdvertised += OnDeviceAdvertised;
                _staleTimer = new Timer(_ => RemoveStaleDevices(), null, 1000, 1000);
            }
            adapter.StartScanningForDevices();
        }

        /// <summary>Stops the scan; the devices seen so far count as new when the next scan hears them.</summary>
        public void StopScanning()
        {
            lock (_lock)
            {
                StopScanningLocked();
            }
        }

        void StopScanningLocked()
        {
            _staleTimer?.Dispose();
            _staleTimer = null;
            if (_adapter != null)
            {
                _adapter.DeviceAdvertised -= OnDeviceAdvertised;
                _adapter.StopScanningForDevices();
                _adapter = null;
            }
            _sightings.Clear();
        }

        void OnDeviceAdvertised(object sender, DeviceDiscoveredEventArgs e)
        {
            var advertisement = ReadAdvertisement(e);
            var isDfu = NeoBeatGatt.IsNeoBeatInDfuMode(e.Device.Name);
            if (advertisement == null && !isDfu)
            {
                return;
            }

            EventHandler<DiscoveredNeobeatViewModel> handler;
            DiscoveredNeobeatViewModel neobeat;
            var isOnStand = advertisement?.Mode == NeoBeatMode.Charging;
            lock (_lock)
            {
                if (_adapter == null)
                {
                    return;
                }
                if (_sightings.TryGetValue(e.Device.ID, out var sighting))
                {
                    neobeat = sighting.Neobeat;
                    handler = sighting.IsOnStand == isOnStand ? null : isOnStand ? DevicePutOnChargingStand : DeviceRemovedFromChargingStand;
                }
                else
                {
                    neobeat = new DiscoveredNeobeatViewModel(e.Device, e.Rssi, advertisement);
                    sighting = _sightings[e.Device.ID] = new Sighting { Neobeat = neobeat };
                    handler = DeviceDiscovered;
                }
                sighting.LastSeen = DateTime.UtcNow;
                sighting.IsOnStand = isOnStand;
            }
            // The view model is updated where the events go, since views bind to it.
            Raise(handler, neobeat, () => neobeat.Update(e.Rssi, advertisement));
        }

        /// <summary>
        /// The NeoBeat manufacturer data of the advertisement (mode Charging or Clinical), or null.
        /// The adapter gives the scan record and the index of the 0xFF AD type byte, which is the
        /// offset NeoBeatAdvertisementPackage reads from (company id at +1, mode at +3).
        /// </summary>
        static NeoBeatAdvertisementPackage ReadAdvertisement(DeviceDiscoveredEventArgs e)
        {
            var manufacturerData = e.Device.ManufacturerData;
            if (manufacturerData == null || manufacturerData.Offset < 0)
            {
                return null;
            }
            var package = new NeoBeatAdvertisementPackage(manufacturerData.ScanRecord ?? e.ScanRecord, manufacturerData.Offset);
            return package.Mode == NeoBeatMode.Unknown ? null : package;
        }

        void RemoveStaleDevices()
        {
            List<DiscoveredNeobeatViewModel> stale;
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                stale = _sightings.Values.Where(s => now - s.LastSeen > NotSeenTimeout).Select(s => s.Neobeat).ToList();
                stale.ForEach(n => _sightings.Remove(n.Id));
            }
            stale.ForEach(n => Raise(DeviceNotSeenLastFewSeconds, n));
        }

        void Raise(EventHandler<DiscoveredNeobeatViewModel> handler, DiscoveredNeobeatViewModel neobeat, Action update = null)
        {
            void Run()
            {
                update?.Invoke();
                handler?.Invoke(this, neobeat);
            }

            var context = _context;
            if (context == null)
            {
                Run();
            }
            else
            {
                context.Post(_ => Run(), null);
            }
        }

        sealed class Sighting
        {
            public DiscoveredNeobeatViewModel Neobeat;
            public DateTime LastSeen;
            public bool IsOnStand;
        }
    }
}
