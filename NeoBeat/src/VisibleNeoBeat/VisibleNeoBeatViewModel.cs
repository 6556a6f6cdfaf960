/*
 * Keeps a live list of NeoBeat devices seen by a BLE discoverer and, for each one, works out
 * whether a firmware update is available and whether its clock needs setting. Discoverer events
 * feed NeoBeatDiscoveredOrPutOnCharger, which adds or refreshes an entry in VisibleNeoBeats, while
 * the not-seen and removed-from-stand events take entries out. Each add or remove recomputes
 * NeoBeatInRange, which drives NeoBeatNotInRange and the NeoBeatsNotAvailable event. Background
 * firmware reads and clock updates each open a short BLE session, and BLESemaphore lets only one
 * such session run at a time while the _isConnecting flag is copied onto every listed device.
 * ConnectToNeoBeat stops scanning and opens the lasting connection kept in App.CurrentNeoBeat;
 * OnAppearing and InitNeoBeatDiscovery start scanning again, and OnDisappearing and Dispose stop
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using NeoBeat.DFU;
using NeoBeat.Util;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Log = Zalrevel.BLE.Log;

namespace NeoBeat.VisibleNeoBeat
{
    public class VisibleNeoBeatViewModel : FormsNotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// NeedToSetNeoBeatTime compares the seconds since a device was last bonded against this
        /// value, which is 24 × 60 × 60.
        /// </summary>
        private const int TwentyFourHrsInSeconds = 86400;
        private readonly Discoverer _discoverer;
        private bool _isConnecting;
        public ObservableCollection<NeoBeatViewModel> VisibleNeoBeats = new ObservableCollection<NeoBeatViewModel>();
        /// <summary>
        /// Initial count 1, so only one background BLE session (firmware read or clock update)
        /// holds it at a time; each session takes it with a blocking Wait on a thread-pool thread
        /// and gives it back in its own continuation.
        /// </summary>
        private SemaphoreSlim BLESemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Static, so it is shared by every instance; maps a serial number to the time it was
        /// recorded as shut down. This class only reads and removes entries: a device is ignored
        /// for 10 seconds after its recorded time, and its entry is deleted the first time it is
        /// seen after that.
        /// </summary>
        public static Dictionary<string, DateTime> ShutdownNeoBeats = new Dictionary<string, DateTime>();
        /// <summary>
        /// While true, a device found in DFU mode does not raise NeoBeatInDfuModeFound.
        /// </summary>
        public bool IsAskingForDfuUpgrade;
        /// <summary>
        /// Collects the connect tasks seen in the continuations so Dispose can dispose them.
        /// </summary>
        private List<Task> _connectionTasks = new List<Task>();
        private bool _neoBeatInRange;
        private bool _neoBeatNotInRange;

        public event EventHandler NeoBeatsNotAvailable = delegate { };
        /// <summary>
        /// Unlike the other events this one has no empty default handler, so the null-conditional
        /// invoke is what keeps it from throwing when nobody has subscribed.
        /// </summary>
        public event EventHandler<DiscoveredNeobeatViewModel> NeoBeatInDfuModeFound;
        public event EventHandler ConnectTimeout = delegate { };
        public event EventHandler<string> Disconnected = delegate { };
        /// <summary>
        /// Taken around the loop in UpdateIsConnecting.
        /// </summary>
        private object _visibleNeoBeatsLock = new object();

        public VisibleNeoBeatViewModel()
        {
            // One Discoverer is resolved once and kept; every attach, detach, scan and stop call
            // goes to this same instance.
            _discoverer = DependencyService.Get<Discoverer>();
        }

        /// <summary>
        /// Detaching before attaching keeps the four handlers registered exactly once, however
        /// often this runs; removing a handler that was never added does nothing. The scan task is
        /// not awaited, so this returns at once.
        /// </summary>
        internal void InitNeoBeatDiscovery()
        {
            DetachEventHandlers();
            AttachEventHandlers();
            _discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();
        }

        /// <summary>
        /// Copies _isConnecting onto every listed device. Callers change the flag first and then
        /// call this; the lambda reads the field when it runs, so it shows the latest value rather
        /// than the one at call time.
        /// </summary>
        public void UpdateIsConnecting()
        {
            // The loop runs on the main thread, where the list is changed, so a change cannot
            // land in the middle of it.
            Device.BeginInvokeOnMainThread(() =>
            {
                lock (_visibleNeoBeatsLock)
                {
                    VisibleNeoBeats.ForEach(obj => { obj.IsConnecting = _isConnecting; });
                }
            });
        }

        public bool IsConnecting => _isConnecting;

        private void DetachEventHandlers()
        {
            _discoverer.DeviceDiscovered -= NeoBeatDiscoveredOrPutOnCharger;
            _discoverer.DevicePutOnChargingStand -= NeoBeatDiscoveredOrPutOnCharger;
            _discoverer.DeviceNotSeenLastFewSeconds -= DeviceNotSeenLastFewSeconds;
            _discoverer.DeviceRemovedFromChargingStand -= DeviceRemovedFromChargingStand;
        }

        private void AttachEventHandlers()
        {
            _discoverer.DeviceDiscovered += NeoBeatDiscoveredOrPutOnCharger;
            _discoverer.DevicePutOnChargingStand += NeoBeatDiscoveredOrPutOnCharger;
            _discoverer.DeviceNotSeenLastFewSeconds += DeviceNotSeenLastFewSeconds;
            _discoverer.DeviceRemovedFromChargingStand += DeviceRemovedFromChargingStand;
        }

        private void DeviceConnectTimeout(object sender, DeviceConnectionEventArgs e)
        {
            ConnectTimeout?.Invoke(sender, null);
        }

        /// <summary>
        /// Handles the silence event: DFU-mode devices and every device while a session is open
        /// stay in the list, so during a connection nothing is dropped for not advertising.
        /// </summary>
        private void DeviceNotSeenLastFewSeconds(object sender, DiscoveredNeobeatViewModel staleNeoBeat)
        {
            if (staleNeoBeat.IsInDfuMode)
            {
                return;
            }

            if (_isConnecting)
            {
                return;
            }

            RemoveNeoBeat(staleNeoBeat);
        }

        /// <summary>
        /// Unlike silence, taking a device off the stand removes it even while a session is open;
        /// only DFU-mode devices are kept.
        /// </summary>
        private void DeviceRemovedFromChargingStand(object sender, DiscoveredNeobeatViewModel staleNeoBeat)
        {
            if (staleNeoBeat.IsInDfuMode)
            {
                return;
            }

            RemoveNeoBeat(staleNeoBeat);
        }

        /// <summary>
        /// Finds the listed entry by discovery Id, skipping entries with no DiscoveredNeobeat, and
        /// then removes it by serial number through the string overload, which also recomputes
        /// NeoBeatInRange.
        /// </summary>
        private void RemoveNeoBeat(DiscoveredNeobeatViewModel staleNeoBeat)
        {
            var visibleNeoBeat = VisibleNeoBeats.FirstOrDefault(n => n.DiscoveredNeobeat != null && n.DiscoveredNeobeat.Id == staleNeoBeat.Id);

            if (visibleNeoBeat != null)
            {
                RemoveNeoBeat(visibleNeoBeat.SerialNumber);
            }
        }

        /// <summary>
        /// Ignores a device that is off the stand and not in DFU mode, or whose serial number was
        /// recorded as shut down less than 10 seconds ago; for example one recorded 5 seconds
        /// earlier is dropped here, while one recorded 12 seconds earlier passes and its record is
        /// deleted just below.
        /// </summary>
        private void NeoBeatDiscoveredOrPutOnCharger(object sender, DiscoveredNeobeatViewModel neobeat)
        {
            if ((neobeat.IsNotOnStand && !neobeat.IsInDfuMode) || (!string.IsNullOrEmpty(neobeat.SerialNumber) && NeoBeatIsShuttingDown(neobeat.SerialNumber)))
            {
                return;
            }

            if (!string.IsNullOrEmpty(neobeat.SerialNumber) && ShutdownNeoBeats.ContainsKey(neobeat.SerialNumber))
            {
                ShutdownNeoBeats.Remove(neobeat.SerialNumber);
            }

            // Matches on serial number with string equality, so a device with a null serial number
            // matches an entry whose discovered serial number is also null.
            var neobeatViewModel = VisibleNeoBeats.FirstOrDefault(n => n.DiscoveredNeobeat?.SerialNumber == neobeat.SerialNumber);
            if (neobeatViewModel != null)
            {
                // An already-listed device is refreshed in place with the new discovery data, its
                // stored alias and the current connecting flag.
                neobeatViewModel.Alias = App.Settings.GetAlias(neobeat.SerialNumber);
                neobeatViewModel.DiscoveredNeobeat = neobeat;
                neobeatViewModel.IsConnecting = _isConnecting;
                // When the advertisement carries a firmware version it is compared straight away
                // with the latest bundled version, and only on this path does an existing entry
                // get its clock updated.
                if (neobeat.FirmwareVersion != null)
                {
                    var latestFirmwareVersion = DependencyService.Get<IPlatformFirmwareUpgrader>().GetLatestFirmwareVersion();
                    neobeatViewModel.FirmwareUpdateIsAvailable = latestFirmwareVersion > neobeat.FirmwareVersion;
                    if (NeedToSetNeoBeatTime(neobeat.SerialNumber) && neobeat.IsOnStand)
                    {
                        UpdateNeoBeatTime(neobeat);
                    }
                }
                else
                {
                    // With no advertised version the firmware is read over BLE once per serial
                    // number; DFU-mode devices and those already checked take the cached result
                    // from FirmwareCheckedManager. The continuation for an existing entry does
                    // nothing further.
                    if (!neobeat.IsInDfuMode && !FirmwareCheckedManager.DidCheck(neobeat.SerialNumber))
                    {
                        CheckNeoBeatFirmware(neobeat, neobeatViewModel).ContinueWith(arg =>
                        {
                        });
                    }
                    else
                    {
                        neobeatViewModel.FirmwareUpdateIsAvailable = FirmwareCheckedManager.HasOldFirmware(neobeat.SerialNumber);
                    }
                }
            }
            else
            {
                // A new entry is added before any firmware work starts, so it appears in the list
                // straight away and its update flag is filled in later.
                var newVisibleNeoBeat = new NeoBeatViewModel()
                {
                    DiscoveredNeobeat = neobeat,
                };
                newVisibleNeoBeat.Alias = App.Settings.GetAlias(neobeat.SerialNumber);
                newVisibleNeoBeat.IsConnecting = _isConnecting;
                AddNeoBeat(newVisibleNeoBeat);
                if (neobeat.FirmwareVersion != null)
                {
                    var latestFirmwareVersion = DependencyService.Get<IPlatformFirmwareUpgrader>().GetLatestFirmwareVersion();
                    newVisibleNeoBeat.FirmwareUpdateIsAvailable = latestFirmwareVersion > neobeat.FirmwareVersion;
                    if (NeedToSetNeoBeatTime(neobeat.SerialNumber) && neobeat.IsOnStand)
                    {
                        UpdateNeoBeatTime(neobeat);
                    }
                }
                else
                {
                    if (!neobeat.IsInDfuMode && !FirmwareCheckedManager.DidCheck(newVisibleNeoBeat.SerialNumber))
                    {
                        // The clock update is chained after the firmware read, so it starts only
                        // after the read session has disconnected and released BLESemaphore.
                        CheckNeoBeatFirmware(neobeat, newVisibleNeoBeat).ContinueWith(arg =>
                        {
                            if (NeedToSetNeoBeatTime(neobeat.SerialNumber) && neobeat.IsOnStand)
                            {
                                UpdateNeoBeatTime(neobeat);
                            }
                        });
                    }
                    else
                    {
                        newVisibleNeoBeat.FirmwareUpdateIsAvailable = FirmwareCheckedManager.HasOldFirmware(neobeat.SerialNumber);
                        if (NeedToSetNeoBeatTime(neobeat.SerialNumber) && neobeat.IsOnStand)
                        {
                            UpdateNeoBeatTime(neobeat);
                        }
                    }
                }
            }

            // Runs for new and existing entries alike, so a DFU-mode device raises the event on
            // every discovery or charger event unless IsAskingForDfuUpgrade is set.
            if (neobeat.IsInDfuMode)
            {
                if (!IsAskingForDfuUpgrade)
                {
                    NeoBeatInDfuModeFound?.Invoke(this, neobeat);
                }
            }
        }

        /// <summary>
        /// True only while fewer than 10 seconds have passed since the recorded local shutdown
        /// time; a missing or empty serial number counts as not shutting down.
        /// </summary>
        private bool NeoBeatIsShuttingDown(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return false;
            }
            if (!ShutdownNeoBeats.ContainsKey(serialNumber))
            {
                return false;
            }
            var shutDownTime = ShutdownNeoBeats[serialNumber];
            return DateTime.Now.Subtract(shutDownTime).TotalSeconds < 10;
        }

        /// <summary>
        /// Task.Run returns as soon as the continuation is registered, not when the read ends, so
        /// the TaskCompletionSource is what makes this task finish only after the session has
        /// disconnected and BLESemaphore has been released.
        /// </summary>
        private async Task CheckNeoBeatFirmware(DiscoveredNeobeatViewModel neobeat, NeoBeatViewModel neobeatViewModel)
        {
            var readFirmwareCompletion = new TaskCompletionSource<bool>();
            await Task.Run(() =>
            {
                // Blocks this thread-pool thread until any other BLE session has finished.
                BLESemaphore.Wait();
                _isConnecting = true;
                UpdateIsConnecting();
                var chargingNeoBeat = new ChargingNeoBeat(neobeat);
                Log.Info("update_neobeat.check_neobeat_firmware.initiated", new Dictionary<string, string>()
                {
                    {"serial_number", chargingNeoBeat.DiscoveredNeobeat?.SerialNumber}
                }, nameof(CheckNeoBeatFirmware));
                chargingNeoBeat.Connect().ContinueWith(async (task) =>
                {
                    try
                    {
                        _connectionTasks.Add(task);
                        // On a successful connect the firmware is read and compared; if it is
                        // lower than the latest version the flag is set, and the result is
                        // recorded in FirmwareCheckedManager so later events for this serial
                        // number skip the BLE read.
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            Log.Info("update_neobeat.check_neobeat_firmware.neobeat_connected", new Dictionary<string, string>()
                            {
                                {"serial_number", chargingNeoBeat.DiscoveredNeobeat?.SerialNumber}
                            }, nameof(CheckNeoBeatFirmware));
                            try
                            {
                                var firmwareVersion = await chargingNeoBeat.ReadFirmwareAsync();
                                var latestFirmwareVersion = DependencyService.Get<IPlatformFirmwareUpgrader>().GetLatestFirmwareVersion();
                                Log.Info("update_neobeat.check_neobeat_firmware.read_neobeat_firmware_complete", new Dictionary<string, string>()
                                {
                                    {"serial_number", neobeat.SerialNumber},
                                    {"neobeat_firmware", firmwareVersion?.ToString()},
                                    {"latest_firmware", latestFirmwareVersion?.ToString()}
                                }, nameof(CheckNeoBeatFirmware));
                                neobeatViewModel.FirmwareUpdateIsAvailable = firmwareVersion < latestFirmwareVersion;
                                FirmwareCheckedManager.Add(neobeat.SerialNumber, neobeatViewModel.FirmwareUpdateIsAvailable);
                            }
                            catch (Exception e)
                            {
                                Log.Error($"Reading firmware from NeoBeat({neobeat.SerialNumber}) failed", e, "UT502");
                            }
                        }
                        else
                        {
                            // On a failed connect the stored bond is forgotten, the entry is shown
                            // as not linked, and the cached check is removed so the next discovery
                            // tries the read again.
                            Log.Error($"Connecting with NeoBeat({chargingNeoBeat.DiscoveredNeobeat?.SerialNumber}) failed", task.Exception, "CF501");
                            App.Settings.RemoveBondedNeoBeat(chargingNeoBeat.DiscoveredNeobeat.SerialNumber);
                            var visibleNeoBeat = VisibleNeoBeats.FirstOrDefault(n => n.SerialNumber == chargingNeoBeat.DiscoveredNeobeat.SerialNumber);
                            if (visibleNeoBeat != null)
                            {
                                visibleNeoBeat.HasBeenLinked = false;
                            }
                            FirmwareCheckedManager.Remove(neobeat.SerialNumber);
                        }

                        chargingNeoBeat.Disconnect();
                        await Task.Delay(25);
                        Log.Info("update_neobeat.check_neobeat_firmware.neobeat_disconnected", new Dictionary<string, string>()
                        {
                            {"serial_number", neobeat.SerialNumber}
                        }, nameof(CheckNeoBeatFirmware));
                    }
                    finally
                    {
                        _isConnecting = false;
                        UpdateIsConnecting();
                        // The release comes only after disconnect and the 25 ms pause, so the next
                        // session never starts while this link is still being torn down; a failure
                        // in this continuation still reaches it, so later sessions are not blocked.
                        BLESemaphore.Release();
                        readFirmwareCompletion.SetResult(true);
                    }
                });
            });
            await readFirmwareCompletion.Task;
        }

        /// <summary>
        /// Only bonded devices can need a clock update. BondedNeoBeats holds the ticks of the last
        /// bond, and Duration makes the gap positive, so a bond time ahead of the phone clock
        /// counts too; bonded 23 hours ago gives false and 25 hours ago gives true.
        /// </summary>
        private bool NeedToSetNeoBeatTime(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return false;
            }
            if (App.Settings.HasNeoBeatBeenBonded(serialNumber))
            {
                long bondedTicks = App.Settings.BondedNeoBeats[serialNumber];
                DateTime bondedTime = new DateTime(bondedTicks);
                TimeSpan span = DateTime.Now.Subtract(bondedTime);
                return span.Duration().TotalSeconds >= TwentyFourHrsInSeconds;
            }
            return false;
        }

        /// <summary>
        /// Runs in the background and does not wait: it takes BLESemaphore, connects and sets up
        /// the command characteristics, records a new bond time, writes the phone's current time to
        /// the device, then disconnects and releases the semaphore in the last continuation.
        /// </summary>
        private void UpdateNeoBeatTime(DiscoveredNeobeatViewModel viewModel)
        {
            Task.Run(() =>
            {
                try
                {
                    BLESemaphore.Wait();
                    _isConnecting = true;
                    UpdateIsConnecting();
                    var chargingNeoBeat = new ChargingNeoBeat(viewModel);
                    var serialNumber = viewModel.SerialNumber;
                    Log.Info("update_neobeat.update_neobeat_time.initiated", new Dictionary<string, string>()
                    {
                        {"serial_number", chargingNeoBeat.DiscoveredNeobeat?.SerialNumber}
                    }, nameof(UpdateNeoBeatTime));
                    chargingNeoBeat.ConnectAndSetupCommandCharacteristicsAsync().ContinueWith(async (task) =>
                    {
                        try
                        {
                            _connectionTasks.Add(task);
                            if (!task.IsCompleted)
                            {
                                return;
                            }
                            if (task.Status == TaskStatus.RanToCompletion)
                            {
                                Log.Info("update_neobeat.update_neobeat_time.neobeat_connected", new Dictionary<string, string>()
                                {
                                    {"serial_number", chargingNeoBeat.DiscoveredNeobeat?.SerialNumber}
                                }, nameof(UpdateNeoBeatTime));
                                // Stamping the bond time now restarts the 24-hour window, so
                                // NeedToSetNeoBeatTime returns false for this serial number until
                                // another day has passed.
                                App.Settings.MarkNeoBeatAsHasBonded(serialNumber, DateTime.Now.Ticks);
                                var visibleNeoBeat = VisibleNeoBeats.FirstOrDefault(n => n.SerialNumber == serialNumber);
                                if (visibleNeoBeat != null)
                                {
                                    visibleNeoBeat.HasBeenLinked = true;
                                }
                                try
                                {
                                    // Sends the current local time with the SetRTCDateTime command
                                    // and a limit of 35000; the value returned by the device is
                                    // only logged.
                                    var neoBeatTime = await BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, chargingNeoBeat, DateTime.Now, null, 35000);
                                    Log.Info("update_neobeat.update_neobeat_time.time_set_value_write_complete", new Dictionary<string, string>()
                                    {
                                        {"serial_number", chargingNeoBeat.DiscoveredNeobeat?.SerialNumber},
                                        {"neobeat_time", neoBeatTime.ToString(CultureInfo.InvariantCulture)}
                                    }, nameof(UpdateNeoBeatTime));
                                }
                                catch (Exception e)
                                {
                                    Log.Error($"Setting time on NeoBeat({serialNumber}) failed", e, "UT303");
                                    // The removal is posted to the main thread, where the rest of
                                    // the list changes happen.
                                    Device.BeginInvokeOnMainThread(() => RemoveNeoBeat(viewModel));
                                }
                            }
                            else
                            {
                                // A failed bond forgets the stored bond time and shows the entry
                                // as not linked, so no time write is tried.
                                Log.Error($"Bonding with NeoBeat({serialNumber}) failed", task.Exception, "UT301");
                                App.Settings.RemoveBondedNeoBeat(serialNumber);
                                var visibleNeoBeat = VisibleNeoBeats.FirstOrDefault(n => n.SerialNumber == serialNumber);
                                if (visibleNeoBeat != null)
                                {
                                    visibleNeoBeat.HasBeenLinked = false;
                                }
                            }
                        }
                        finally
                        {
                            // Disconnect is awaited before the 25 ms pause and the release of
                            // BLESemaphore, so the next session cannot start while this one is
                            // still closing; if the async disconnect faulted, the synchronous
                            // Disconnect is tried once more.
                            await chargingNeoBeat.DisconnectAsync().ContinueWith(async disconnectTask =>
                            {
                                await Task.Delay(25);
                                if (disconnectTask.Exception == null)
                                {
                                    Log.Info("update_neobeat.update_neobeat_time.neobeat_disconnected", new Dictionary<string, string>()
                                    {
                                        {"serial_number", serialNumber}
                                    }, nameof(UpdateNeoBeatTime));
                                }
                                else
                                {
                                    Log.Error($"Disconnecting form NeoBeat({serialNumber}) failed", disconnectTask.Exception, "UT302");
                                    try
                                    {
                                        chargingNeoBeat.Disconnect();
                                        Log.Info("update_neobeat.update_neobeat_time.neobeat_disconnected", new Dictionary<string, string>()
                                        {
                                            {"serial_number", serialNumber}
                                        }, nameof(UpdateNeoBeatTime));
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Error($"Disconnecting form NeoBeat({serialNumber}) failed", e, "UT304");
                                    }
                                    await Task.Delay(25);
                                }
                                _isConnecting = false;
                                UpdateIsConnecting();
                                BLESemaphore.Release();
                            });
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Error("Failed to set time/bond with neobeat", e, "NCSTB01");
                    _isConnecting = false;
                    UpdateIsConnecting();
                    BLESemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Opens the lasting connection used after the user picks a device; it does not take
        /// BLESemaphore. Scanning stops and the discovery handlers are detached first, so the list
        /// is not changed by discovery events during the connect. On success the task returns
        /// App.CurrentNeoBeat; on failure it is cancelled, so awaiting it throws.
        /// </summary>
        public async Task<ChargingNeoBeat> ConnectToNeoBeat(DiscoveredNeobeatViewModel discoveredNeobeatViewModel)
        {
            TaskCompletionSource<ChargingNeoBeat> connectionPromise = new TaskCompletionSource<ChargingNeoBeat>();
            App.CurrentNeoBeat = new ChargingNeoBeat(discoveredNeobeatViewModel);
            StopScanning();
            try
            {
                await App.CurrentNeoBeat.ConnectAndSetupCommandCharacteristicsAsync().ContinueWith(task =>
                {
                    _connectionTasks.Add(task);
                    if (task.IsCompleted)
                    {
                        // The Disconnected subscription is removed again at the end of this block,
                        // so it forwards only disconnects raised while the block runs.
                        App.CurrentNeoBeat.Disconnected += _currentChargingNeoBeat_Disconnected;
                        if (task.Status == TaskStatus.RanToCompletion)
                        {
                            // A successful bond stamps the current time, which also restarts the
                            // 24-hour window checked by NeedToSetNeoBeatTime.
                            App.Settings.MarkNeoBeatAsHasBonded(discoveredNeobeatViewModel.SerialNumber, DateTime.Now.Ticks);
                            var visibleNeoBeat = VisibleNeoBeats.FirstOrDefault(n => n.SerialNumber == discoveredNeobeatViewModel.SerialNumber);
                            if (visibleNeoBeat != null)
                            {
                                visibleNeoBeat.HasBeenLinked = true;
                            }
                            Log.Debug($"Bonding with NeoBeat({discoveredNeobeatViewModel.SerialNumber}) SUCCEEDED", task.Exception);
                            connectionPromise.SetResult(App.CurrentNeoBeat);
                        }
                        else
                        {
                            Log.Debug(task.IsCanceled
                                ? $"Bonding with NeoBeat({discoveredNeobeatViewModel.SerialNumber}) CANCELLED"
                                : $"Bonding with NeoBeat({discoveredNeobeatViewModel.SerialNumber}) FAILED", task.Exception);
                            // On failure or cancel the bond is forgotten, the device is
                            // disconnected, listeners get Disconnected with a null reason, and
                            // scanning is restarted for the user to try again.
                            App.Settings.RemoveBondedNeoBeat(discoveredNeobeatViewModel.SerialNumber);
                            var visibleNeoBeat = VisibleNeoBeats.FirstOrDefault(n => n.SerialNumber == discoveredNeobeatViewModel.SerialNumber);
                            if (visibleNeoBeat != null)
                            {
                                visibleNeoBeat.HasBeenLinked = false;
                            }
                            App.CurrentNeoBeat.Disconnect();
                            connectionPromise.SetCanceled();
                            _currentChargingNeoBeat_Disconnected(this, null);
                            InitNeoBeatDiscovery();
                        }
                        App.CurrentNeoBeat.Disconnected -= _currentChargingNeoBeat_Disconnected;
                    }
                });
            }
            catch (Exception e)
            {
                Log.Error("connect_failed", e, "CNCT03");
                // A throw from the connect or its continuation completes the promise with it, so
                // the await below throws instead of waiting forever.
                connectionPromise.TrySetException(e);
                InitNeoBeatDiscovery();
            }
            return await connectionPromise.Task;
        }

        /// <summary>
        /// Passes the device's disconnect reason string on to subscribers of Disconnected.
        /// </summary>
        private void _currentChargingNeoBeat_Disconnected(object sender, string e)
        {
            Disconnected?.Invoke(sender, e);
        }

        internal void OnDisappearing()
        {
            StopScanning();
        }

        /// <summary>
        /// Also detaches the discovery handlers, so no discovery events reach this class until
        /// InitNeoBeatDiscovery attaches them again.
        /// </summary>
        private void StopScanning()
        {
            _discoverer.StopScanning();
            DetachEventHandlers();
        }

        /// <summary>
        /// Recomputed after each add; setting it to true also sets NeoBeatNotInRange to false.
        /// </summary>
        private void AddNeoBeat(NeoBeatViewModel viewModel)
        {
            VisibleNeoBeats.Add(viewModel);
            NeoBeatInRange = VisibleNeoBeats.Count > 0;
        }

        /// <summary>
        /// An unknown serial number leaves the list as it was, but NeoBeatInRange is still set
        /// again, so notifications fire and an empty list raises NeoBeatsNotAvailable once more.
        /// </summary>
        internal void RemoveNeoBeat(string serialNumber)
        {
            var neoBeat = VisibleNeoBeats.FirstOrDefault(x => x.SerialNumber == serialNumber);
            if (neoBeat != null)
            {
                VisibleNeoBeats.Remove(neoBeat);
            }
            NeoBeatInRange = VisibleNeoBeats.Count > 0;
        }

        /// <summary>
        /// The setter notifies on every set, even when the value is unchanged, and always sets
        /// NeoBeatNotInRange to the opposite value.
        /// </summary>
        public bool NeoBeatInRange
        {
            get => _neoBeatInRange;
            set
            {
                _neoBeatInRange = value;
                NotifyPropertyChanged("NeoBeatInRange");
                NeoBeatNotInRange = !_neoBeatInRange;
            }
        }

        /// <summary>
        /// Each set to true raises NeoBeatsNotAvailable, so repeated removals from an empty list
        /// raise it each time.
        /// </summary>
        public bool NeoBeatNotInRange
        {
            get => _neoBeatNotInRange;
            set
            {
                _neoBeatNotInRange = value;
                NotifyPropertyChanged("NeoBeatNotInRange");
                if (_neoBeatNotInRange)
                {
                    NeoBeatsNotAvailable?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Stops scanning and empties the list without recomputing NeoBeatInRange, then disposes
        /// and forgets the recorded connection tasks and clears the connecting flag.
        /// </summary>
        public void Dispose()
        {
            StopScanning();
            VisibleNeoBeats.Clear();
            _connectionTasks.ForEach(task => { task.Dispose(); });
            _connectionTasks.Clear();
            _isConnecting = false;
        }

        /// <summary>
        /// Permissions are awaited first; then any lasting connection left by ConnectToNeoBeat is
        /// dropped before scanning starts again.
        /// </summary>
        public async Task OnAppearing()
        {
            await _discoverer.CheckPermissions();
            App.CurrentNeoBeat?.Disconnect();
            InitNeoBeatDiscovery();
        }
    }
}
