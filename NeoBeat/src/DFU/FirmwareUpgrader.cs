/*
 * Runs a Nordic DFU firmware update on one NeoBeat device and reports the outcome through three
 * events. Start takes a single-slot semaphore and starts the platform updater, whose progress
 * feeds the remaining-time estimator and whose state and error events come back into the handlers
 * here. On an error the updater is disposed and the device is scanned for in update mode, with a
 * new updater started on it for up to three retries. After completion, if the old firmware is at
 * or below a threshold version or shutdown is forced, the device is found again, put in test mode
 * and shut down before success is reported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.BLE.DFU;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using AsyncAwaitBestPractices;
using NeoBeat.AppResources;
using NeoBeat.Util;
using Xamarin.Forms;
using static Xamarin.Forms.DependencyFetchTarget;

namespace NeoBeat.DFU
{
    public class FirmwareUpgrader : IDisposable
    {
        /// <summary>
        /// Holds one slot, taken by Start and again before a restarted update, and released by the
        /// error handler or at the end of the post-update shutdown sequence.
        /// </summary>
        private readonly SemaphoreSlim _bleSemaphore = new SemaphoreSlim(1);
        private readonly IDevice _device;
        private readonly string _serialNumber;
        private readonly Version _oldVersion;
        private readonly bool _forceShutdown;
        public event EventHandler DfuSuccess;
        public event EventHandler<string> DfuError;
        public event EventHandler<string> DfuStateChange;
        public RemainingTimeEstimator RemainingTimeEstimator { get; }
        private INordicDfu _fwUpdater;

        /// <summary>
        /// Counts restarts after errors; once it reaches 3, errors are reported instead of retried
        /// and the default state messages stop being forwarded.
        /// </summary>
        private int _retries = 0;

        public FirmwareUpgrader(IDevice device, string serialNumber, Version oldVersion, bool forceShutdown = false)
        {
            _device = device;
            _serialNumber = serialNumber;
            _oldVersion = oldVersion;
            _forceShutdown = forceShutdown;

            // Null arguments are only logged, and construction goes on.
            if (_device == null)
            {
                Log.Error("firmware.upgrader.device_is_null", new NullReferenceException(), "UPGRDF02");
            }

            if (_oldVersion == null)
            {
                Log.Error("firmware.upgrader.firmware_is_null", new NullReferenceException(), "UPGRDF03", null);
            }

            if (_serialNumber == null)
            {
                Log.Error("firmware.upgrader.serial_number_is_null", new NullReferenceException(), "UPGRDF04", null);
            }

            //We need to deviate a bit since the BLE lib(android side) doesn't know how to construct the device
            //So we create the updater in our side and "inject" it to the lib
            var fwUpdaterGetter = DependencyService.Get<IPlatformFirmwareUpgrader>();
            // Each retry moves the three handlers subscribed below onto a newly created updater
            // that replaces this one.
            _fwUpdater = fwUpdaterGetter.GetNordicUpdater(device);
            RemainingTimeEstimator = new RemainingTimeEstimator(Localization.CancellingFileTransfer, 
                Localization.FirmwareTimeRemaining, estimateAtProgress: 1.0);
            _fwUpdater.DfuError += FwUpdater_DfuError;
            _fwUpdater.DfuProgress += FwUpdater_DfuProgress;
            _fwUpdater.DfuStateChange += FwUpdater_DfuStateChange;
        }

        /// <summary>
        /// Releases the semaphore taken in Start or for a restart, then either retries or reports
        /// the error once three retries are used up.
        /// </summary>
        private async void FwUpdater_DfuError(object sender, DfuErrorEvent e)
        {
            // Released first so that a restarted update can take the slot again in
            // RediscoverDfuDevice.
            _bleSemaphore.Release();

            if (_retries < 3)
            {
                // Unsubscribing before disposal keeps the old updater's events from reaching this
                // object once a new updater is attached.
                _fwUpdater.DfuError -= FwUpdater_DfuError;
                _fwUpdater.DfuProgress -= FwUpdater_DfuProgress;
                _fwUpdater.DfuStateChange -= FwUpdater_DfuStateChange;
                Dispose();

                // The continuation runs whether the scan succeeds or fails, so every rediscovery
                // attempt counts as a retry. On success, the restarted update's own events decide
                // the outcome.
                await RediscoverDfuDevice(_device).ContinueWith(obj => {
                    _retries++;
                    // Not found again in update mode, nothing retries any more, so the error ends
                    // the update.
                    if (obj.IsFaulted)
                    {
                        App.IsUpgradingFirmware = false;
                        DfuError?.Invoke(this, e.Error);
                    }
                });
            }
            else
            {
                App.IsUpgradingFirmware = false;
                DfuError?.Invoke(this, e.Error);
            }
        }

        private void FwUpdater_DfuProgress(object sender, DfuProgress progressEvent)
        {
            // Scales the percentage to a fraction, so 45 becomes 0.45.
            var progress = progressEvent.ProgressPercent / 100.0;
            RemainingTimeEstimator.UpdateRealProgress(progress);
        }

        private void FwUpdater_DfuStateChange(object sender, DfuState dfuState)
        {
            switch (dfuState)
            {
                case DfuState.DfuStateCompleted:
                    DependencyService.Get<IPlatformFirmwareUpgrader>().ResetAdapter(_device);
                    App.IsUpgradingFirmware = false;
                    Log.Info("firmware.ugrade.dfu.upgrade-completed");
                    // Old firmware above the threshold with no forced shutdown reports success at
                    // once. Any other case waits for the reboot and shuts the device down first.
                    if (_oldVersion > Zalrevel.NeoBeat.BLE.LastVersionToRequireShutdownAfterFlashToEnableBonding && !_forceShutdown)
                    {
                        DfuSuccess?.Invoke(this, null);
                    }
                    else
                    {
                        DfuStateChange?.Invoke(this, Localization.FirmwareUpdateWaitingForReboot);
                        // Not awaited. It reports its result through the events and releases the
                        // semaphore itself.
                        RediscoverAndShutdownAsync();
                    }
                    break;
                case DfuState.DfuStateAborted:
                    App.IsUpgradingFirmware = false;
                    // An abort goes through the error path with "Cancelled", so it is also retried
                    // while retries remain.
                    FwUpdater_DfuError(sender, new DfuErrorEvent("Cancelled", null, DfuOperationMode.NONE));
                    break;
                default:
                    // Disconnecting and Uploading are never forwarded. After three retries, no
                    // intermediate state is forwarded.
                    if ((_retries < 3) && (dfuState != DfuState.Disconnecting) && dfuState != DfuState.Uploading)
                        DfuStateChange?.Invoke(this, dfuState.ToString());
                    break;
            }
        }

        private async Task RediscoverAndShutdownAsync()
        {
            try
            {
                Log.Info("firmware.ugrade.dfu.rediscovering-device");
                // Fails with a TimeoutException after 2 minutes; the catch below turns that into
                // DfuError.
                var device = await RediscoverDevice(_device);
                Log.Info("firmware.ugrade.dfu.found-device");
                var neobeat = new ChargingNeoBeat(device);
                Log.Debug("Connecting to NeoBeat");
                DfuStateChange?.Invoke(this, Localization.FirmwareUpdateConnectAfterReboot);
                Log.Info("firmware.ugrade.dfu.connecting-to-device");
                await neobeat.ConnectAndSetupCommandCharacteristicsAsync();
                DfuStateChange?.Invoke(this, Localization.FirmwareUpdateShutDown);
                Log.Debug("Shutting down NeoBeat");
                // Test mode is entered before the shutdown command, and each command is given a
                // timeout argument of 35000.
                await Task.Run(async () =>
                {
                    Log.Info("firmware.ugrade.dfu.issuing-test-mode-command");
                    await BLECommand.SendCommandAsync<bool>(TestCommands.EnterTestMode, neobeat, null, 35000);
                    Log.Info("firmware.ugrade.dfu.issuing-shutdown-command");
                    await BLECommand.SendCommandAsync<bool>(TestCommands.Shutdown, neobeat, null, 35000);
                });
                Log.Debug("Finished updating and shutting down!");
                Log.Info("firmware.ugrade.dfu.finished-upgrade-and-shutting-down");
                DfuSuccess?.Invoke(this, null); 
            }
            catch (Exception e)
            {
                Log.Error("Failed to cleanup/shutdown after fw upgrade", e, "UPGRDF01");
                DfuError(this, "Failed to cleanup/shutdown after fw upgrade");
            }
            finally
            {
                // Runs on both success and failure, freeing the slot held since the update
                // started.
                _bleSemaphore.Release();
            }
        }

        /// <summary>
        /// Completes with the device matching by serial number, or (unless its serial is another
        /// NeoBeat's) by ID or by an ID one above or below the old one, or fails after 2 minutes.
        /// </summary>
        private Task<DiscoveredNeobeatViewModel> RediscoverDevice(IDevice device)
        {
            var tcs = new TaskCompletionSource<DiscoveredNeobeatViewModel>();
            var discoverer = new Discoverer();
            discoverer.DeviceDiscovered += (sender, discoveredDevice) =>
            {
                Log.Debug($"Looking for ID: {device.ID} SN: {_serialNumber}, Found ID: {discoveredDevice.Id} SN: {discoveredDevice}");
                // Because && binds tighter than ||, a serial match alone is enough. Otherwise, a
                // missing serial on either side plus an equal or adjacent ID is required.
                if (discoveredDevice.SerialNumber == _serialNumber
                    || (string.IsNullOrEmpty(_serialNumber) || string.IsNullOrEmpty(discoveredDevice.SerialNumber))
                    && (discoveredDevice.Id == device.ID || IsOneApart(discoveredDevice.Id, device.ID)))
                {
                    // A match by adjacent ID is logged as an error but still accepted.
                    if (discoveredDevice.Id != device.ID)
                    {
                        Log.Error("Device changed Id after flashing :(", null, "DCID01", new System.Collections.Generic.Dictionary<string, string>() { { "ExpectedId", device.ID.ToString() }, { "ActualId", discoveredDevice.Id.ToString() } });
                    }

                    discoverer.StopScanning();
                    // TrySetResult leaves the task unchanged if a later advertisement or the
                    // timeout tries to complete it again.
                    tcs.TrySetResult(discoveredDevice);
                }
            };

            // noinspection CSharpUnawaitedMethodCall
            discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();

            // TrySetException does nothing if the device was found first; the scan stops either way.
            Task.Delay(2 * 60 * 1000).ContinueWith(task =>
            {
                discoverer.StopScanning();
                tcs.TrySetException(new TimeoutException("Gave up waiting for device to reboot after 2 minutes"));
            });

            return tcs.Task;
        }

        private Task<DiscoveredNeobeatViewModel> RediscoverDfuDevice(IDevice d)
        {
            var tcs = new TaskCompletionSource<DiscoveredNeobeatViewModel>();
            var discoverer = new Discoverer();
            // Update-mode devices heard before the scan stopped are ignored after the first.
            var found = false;
            discoverer.DeviceDiscovered += async (sender, discoveredDevice) =>
            {
                // The flag is set before any await, so a second update-mode advertisement arriving
                // during the connect is skipped.
                if (discoveredDevice.IsInDfuMode && !found)
                {
                    found = true;
                    discoverer.StopScanning();
                    var device = discoveredDevice.Device;
                    // The connection counts as made when ConnectToDeviceAsync returns a non-null
                    // value.
                    var isConnected = await device.Adapter.ConnectToDeviceAsync(device) != null;
                    if (isConnected)
                    {
                        var fwUpdaterGetter = DependencyService.Get<IPlatformFirmwareUpgrader>();
                        // Replaces the updater that the error handler disposed.
                        _fwUpdater = fwUpdaterGetter.GetNordicUpdater(device);
                        _fwUpdater.DfuError += FwUpdater_DfuError;
                        _fwUpdater.DfuProgress += FwUpdater_DfuProgress;
                        _fwUpdater.DfuStateChange += FwUpdater_DfuStateChange;
                        // Taken for the restarted update as Start takes it; the error handler
                        // releases it.
                        await _bleSemaphore.WaitAsync();
                        // Restarts in the same mode that Start uses.
                        _fwUpdater.Start(DfuOperationMode.NONE);
                    }
                    else
                    {
                        App.IsUpgradingFirmware = false;
                        DfuError?.Invoke(this, "Reconnecting to NeoBeat timed out");
                    }
                    
                    // Set whether or not the connection succeeded; does nothing if the 20 second
                    // timeout came first.
                    tcs.TrySetResult(discoveredDevice);
                }
            };

            // noinspection CSharpUnawaitedMethodCall
            discoverer.CheckPermissionsAndStartScanning().SafeFireAndForget();

            // Fires after 20 seconds even if the device was found. StopScanning is then called
            // again, and the exception is ignored if the task is already complete.
            Task.Delay(20 * 1000).ContinueWith(task =>
            {
                discoverer.StopScanning();
                tcs.TrySetException(new TimeoutException("Gave up waiting for device to reboot after 2 minutes"));
            });

            return tcs.Task;
        }

        public void Start()
        {
            // Blocks the caller until the slot is free, so a second Start waits for the first
            // update's error or shutdown path to release it.
            _bleSemaphore.Wait();
            App.IsUpgradingFirmware = true;
            _fwUpdater.Start(DfuOperationMode.NONE);
        }

        public void Dispose()
        {
            // Disposes only the current updater, not the ones replaced by retries.
            _fwUpdater?.Dispose();
        }

        private bool IsOneApart(Guid first, Guid second)
        {
            // True when either ID is exactly one above the other under Increment.
            return Increment(first) == second || first == Increment(second);
        }

        /// <summary>
        /// Indices into the byte array in the order the carry moves through them, starting at index
        /// 15.
        /// </summary>
        private static readonly int[] GuidByteOrder = new int[] { 15, 14, 13, 12, 11, 10, 9, 8, 6, 7, 4, 5, 0, 1, 2, 3 };

        public static Guid Increment(Guid guid)
        {
            var bytes = guid.ToByteArray();
            var carry = true;
            for (var i = 0; i < GuidByteOrder.Length && carry; i++)
            {
                var index = GuidByteOrder[i];
                // Compares the value before incrementing it. A byte of 255 wraps to 0 and carries
                // on to the next index, while any smaller byte is raised by one and ends the loop.
                // For example, 0xFF at index 15 becomes 0 and index 14 is incremented next.
                carry = (bytes[index]++ == byte.MaxValue);
            }

            return new Guid(bytes);
        }
    }
}
