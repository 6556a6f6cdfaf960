/*
 * Builds the configuration page's rows for a connected device and then reads their current values.
 * The rows go into five containers: basic settings, advanced settings, the service top section,
 * the service bottom section (shutdown only) and the lifetime-statistics sections. Each
 * device-backed row receives the same device handle, this page as listener or callback, and the
 * firmware version parsed once at the start. After the rows are placed, a background task sends
 * the initial commands one at a time with short pauses. Partway through, it fetches lifetime data
 * and waits for the main thread to show it before it continues.
 */
using System;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using NeoBeat.AppResources;
using Xamarin.Forms.Xaml;
using NeoBeat.VisibleNeoBeat.ConfigRow;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig
{
    public partial class NeoBeatConfigPage : ContentPage, IValueChangeListener, IActionCallback, IndicatorStateCallback
    {
        #region Configuration rows

        /// <summary>
        /// Builds every row synchronously, so all rows are on screen before any value arrives from
        /// the device. The values are loaded later by the background task at the end of this
        /// method.
        /// </summary>
        void PopulateConfigurationRows()
        {
            // System.Version throws if the firmware string is null or cannot be parsed as a
            // version. In that case no rows are built.
            var version = new Version(_viewModel.Firmware);

            // The getter and setter commands are paired for each row. The row only holds them
            // here, and nothing is sent until the background sequence below calls it.
            var liveStreamingRow = new SwitchRow<bool>
                (ConfigCommands.GetLiveStreamingEnabled, ConfigCommands.SetLiveStreamingEnabled, _chargingNeoBeat,
                Localization.LiveStreamingPrompt, this, version);

            var researchStorageModeRow = new SwitchRow<bool>
                (ConfigCommands.GetResearchStorageModeEnabled, ConfigCommands.SetResearchStorageModeEnabled, _chargingNeoBeat,
                Localization.ResearchStoragePrompt, this, version);

            // The storage-rate row takes the research-storage switch row as its binding context.
            // This lets its overlay follow that switch without any code-behind handler.
            var storageRateRow = new StorageHertzRadioButtonRow
                (ConfigCommands.GetECGWaveformStorageRate, ConfigCommands.SetECGWaveformStorageRate, _chargingNeoBeat,
                Localization.ECGWaveformStorageRatePrompt, Localization.ECGWaveformStorageRate500hz,
                Localization.ECGWaveformStorageRate250hz, this, version)
            {
                BindingContext = researchStorageModeRow
            };
            
            // "IsToggled" is resolved against researchStorageModeRow, and the converter inverts
            // it. When the switch is toggled on, IsVisible becomes false and the overlay is
            // hidden. When it is off, the overlay is shown.
            storageRateRow.InterceptorLayout.SetBinding
            (
                IsVisibleProperty,
                "IsToggled",
                BindingMode.Default, 
                new NegateBooleanConverter()
            );

            var minKeepEpisodeRow = new InputRow<short>
                (ConfigCommands.GetMinimumKeepEpisodeFileTime, ConfigCommands.SetMinimumKeepEpisodeFileTime, _chargingNeoBeat,
                Localization.KeepEpisodeFileTimePrompt, this, version);

            var inactivityAnyPatientRow = new InputRow<short>
                (ConfigCommands.GetInactivityTimeBeforeEndOfEpisodeAnyPatient, ConfigCommands.SetInactivityTimeBeforeEndOfEpisodeAnyPatient,
                    _chargingNeoBeat, Localization.InactivityTimeAnyPatientPrompt, this, version);

            var inactivityFirstPatientRow = new InputRow<short>
                (ConfigCommands.GetInactivityTimeBeforeEndOfEpisodeFirstPatient, ConfigCommands.SetInactivityTimeBeforeEndOfEpisodeFirstPatient, 
                    _chargingNeoBeat, Localization.InactivityTimeFirstPatientPrompt, this, version);

            // Rows appear in the container in the order they are appended. The inactivity rows are
            // added here even though their values are read only after the lifetime data.
            ConfigurationContainer.Children.Add(liveStreamingRow);
            ConfigurationContainer.Children.Add(researchStorageModeRow);
            ConfigurationContainer.Children.Add(storageRateRow);
            ConfigurationContainer.Children.Add(minKeepEpisodeRow);
            ConfigurationContainer.Children.Add(inactivityAnyPatientRow);
            ConfigurationContainer.Children.Add(inactivityFirstPatientRow);
            
            var hrDisplayUpdateIntervalRow = new InputRow<byte>
                (ConfigCommands.GetHeartRateDisplayUpdateInterval, ConfigCommands.SetHeartRateDisplayUpdateInterval, _chargingNeoBeat,
                Localization.HeartrateUpdatePrompt, this, version);

            var hrAverageBufferLengthRow = new InputRow<byte>
                (ConfigCommands.GetHeartRateAverageBufferLength, ConfigCommands.SetHeartRateAverageBufferLength, _chargingNeoBeat,
                Localization.HeartRateAveragePrompt, this, version);

            var ecgAmpSensitivityRow = new InputRow<float>
                (ConfigCommands.GetECGAmplitudeSensitivity, ConfigCommands.SetECGAmplitudeSensitivity, _chargingNeoBeat,
                Localization.ECGAmpSensitivtyPrompt, this, version);

            var ecgAccSensitivityRow = new InputRow<float>
                (ConfigCommands.GetECGAccelerationSensitivity, ConfigCommands.SetECGAccelerationSensitivity, _chargingNeoBeat,
                Localization.ACGAccelerationSensitivityPrompt, this, version);

            var deepSleepLightThresholdRow = new InputRow<uint>
                (ConfigCommands.GetDeepSleepLightTreshold, ConfigCommands.SetDeepSleepLightTreshold, _chargingNeoBeat,
                Localization.DeepSleepLightPrompt, this, version);

            var deepSleepWakeLightThresholdRow = new InputRow<uint>
                (ConfigCommands.GetDeepSleepWakeLightTreshold, ConfigCommands.SetDeepSleepWakeLightTreshold, _chargingNeoBeat,
                Localization.DeepSleepWaleLightPrompt, this, version);

            var lowBatteryVoltageThresholdRow = new InputRow<short>
                (ConfigCommands.GetLowBatteryVoltageTreshold, ConfigCommands.SetLowBatteryVoltageTreshold, _chargingNeoBeat,
                Localization.LowBatteryPrompt, this, version);

            var criticalBatteryVoltageThresholdRow = new InputRow<short>
                (ConfigCommands.GetCriticalBatteryVoltageTreshold, ConfigCommands.SetCriticalBatteryVoltageTreshold, _chargingNeoBeat,
                Localization.CriticalBatteryPrompt, this, version);

            var maxLedIntensityLevelRow = new InputRow<byte>
                (ConfigCommands.GetMaxLEDIntensityLevel, ConfigCommands.SetMaxLEDIntensityLevel, _chargingNeoBeat,
                Localization.MaxLedIntensitivityPrompt, this, version);

            var motionActivateThresholdRow = new InputRow<short>
                (ConfigCommands.GetMotionActivateTreshold, ConfigCommands.SetMotionActivateTreshold, _chargingNeoBeat,
                Localization.MotionActivatePrompt, this, version);
            
            
            // The reset row uses this prompt for confirmation before it issues
            // SetDefaultConfigurationValues. Unlike the delete rows, it is given no progress text.
            var resetConfigDisplayWarning = new SimpleDisplayMessage
            (
                Localization.AppName,
                Localization.ConfirmDefaultRestore,
                Localization.Yes,
                Localization.No
            );
            
            // The default command timeout is passed here, the same as for shutdown. The two
            // delete rows pass 300000 instead, which fits their longer deletion work.
            var resetConfigRow = new CommandActionRow<bool, string>
                (ConfigCommands.SetDefaultConfigurationValues, null ,_chargingNeoBeat,
                Localization.RestoreDefaultPrompt, false, null, version, false, BLECommand.DefaultTimeoutMs, resetConfigDisplayWarning, this);
            
            
            var deleteInternalBondsPopup = new SimpleDisplayMessage
            (
                Localization.AppName,
                Localization.ConfirmDeleteInternalBLEBonds,
                Localization.Yes,
                Localization.No
            );
            
            // This row works only on app-side state. It sends nothing to the device and uses the
            // confirmation popup instead of a command.
            var deleteInternalBondsRow = new SimpleActionRow
            (
                Localization.DeleteInteralNeoBeatsList,
                () => 
                {
                    // Removes each bonded entry by its Key through App.Settings. This empties the
                    // app's list of remembered devices.
                    App.Settings.BondedNeoBeats.ForEach(obj => App.Settings.RemoveBondedNeoBeat(obj.Key));
                },
                deleteInternalBondsPopup
            );

            AdvancedConfigContainer.Children.Add(hrDisplayUpdateIntervalRow);
            AdvancedConfigContainer.Children.Add(hrAverageBufferLengthRow);
            AdvancedConfigContainer.Children.Add(ecgAmpSensitivityRow);
            AdvancedConfigContainer.Children.Add(ecgAccSensitivityRow);
            AdvancedConfigContainer.Children.Add(deepSleepLightThresholdRow);
            AdvancedConfigContainer.Children.Add(deepSleepWakeLightThresholdRow);
            AdvancedConfigContainer.Children.Add(lowBatteryVoltageThresholdRow);
            AdvancedConfigContainer.Children.Add(criticalBatteryVoltageThresholdRow);
            AdvancedConfigContainer.Children.Add(maxLedIntensityLevelRow);
            AdvancedConfigContainer.Children.Add(motionActivateThresholdRow);
            AdvancedConfigContainer.Children.Add(resetConfigRow);
            AdvancedConfigContainer.Children.Add(deleteInternalBondsRow);

            // The power-on self test row has no confirmation popup. Its result type is
            // PostErrorList rather than bool.
            var postTestRow = new CommandActionRow<PostErrorList, string>
                (TestCommands.PerformPost,  null, _chargingNeoBeat, Localization.PowerOnTestPrompt, false,null,  version, false);

            var errorLogRow = new ErrorLogCommandRow(_chargingNeoBeat, Localization.ErrorLogPrompt, version);

            var shutdownWarnPopup = new SimpleDisplayMessage
            (
                Localization.ShutdownTitle,
                Localization.ShutdownInfoMessage,
                Localization.Ok,
                Localization.Cancel
            );

            var confirmDeleteAllDataPopup = new SimpleDisplayMessage
            (
                Localization.AppName,
                Localization.ConfirmAllEpisodeDeletion,
                Localization.Yes,
                Localization.No
            );
            // 300000 ms is five minutes. This row also passes Localization.Deleting and passes
            // this in a different position than the reset and shutdown rows do.
            var deleteAllDataRow = new CommandActionRow<bool, string>
                (TestCommands.DeleteAllDataEpisodes, null, _chargingNeoBeat,
                Localization.DeleteAllDataPrompt, false, this,  version, true, 300000,confirmDeleteAllDataPopup, null, Localization.Deleting, false);

            var confirmDeleteBluetoothBondsPopup = new SimpleDisplayMessage
            (
                Localization.AppName,
                Localization.ConfirmBluetoothBondsDeletion,
                Localization.Yes,
                Localization.No
            );
            var deleteBluetoothBondsRow = new CommandActionRow<bool, string>
                (TestCommands.DeleteBluetoothBonds, null, _chargingNeoBeat,
                Localization.DeletBluetoothBondsPrompt, false, this, version, true, 300000, confirmDeleteBluetoothBondsPopup, null, Localization.Deleting, false);

            // Shutdown is built here but added last, in the bottom section, so it stays apart from
            // the other service actions.
            var shutdownRow = new CommandActionRow<bool, string>
                (TestCommands.Shutdown, null, _chargingNeoBeat, Localization.ShutdownPrompt, false, null,  version, false, BLECommand.DefaultTimeoutMs, shutdownWarnPopup, this);

    
            ServiceConfigContainerTopSection.Children.Add(postTestRow);
            ServiceConfigContainerTopSection.Children.Add(errorLogRow);
            ServiceConfigContainerTopSection.Children.Add(deleteAllDataRow);
            ServiceConfigContainerTopSection.Children.Add(deleteBluetoothBondsRow);

            // Version comparison is numeric per component, so firmware "1.10" counts as newer than
            // "1.9". A second restore-defaults row is added to the service section only for
            // firmware newer than that threshold.
            if (new Version(_viewModel.Firmware) > BLE.LastVersionToRequireShutdownAfterFlashToEnableBonding)
            {
                var confirmDefaultRestorePopup = new SimpleDisplayMessage
                (
                    Localization.AppName,
                    Localization.ConfirmDefaultRestore,
                    Localization.Yes,
                    Localization.No
                );
                var defaultRestoreRow = new CommandActionRow<bool, string>
                    (ConfigCommands.SetDefaultConfigurationValues, null, _chargingNeoBeat,
                    Localization.RestoreDefaultPrompt, false, null, version, false, BLECommand.DefaultTimeoutMs, confirmDefaultRestorePopup, this);
                
                ServiceConfigContainerTopSection.Children.Add(defaultRestoreRow);
            }

            ServiceConfigContainerBottomSection.Children.Add(shutdownRow);
            
            // Connects the main-thread UI update to the background sequence. The device reads
            // resume only after the lifetime rows have been added.
            var lifeTimePromise = new TaskCompletionSource<bool>();

            // Task.Run keeps the BLE traffic off the UI thread. SafeFireAndForget lets this method
            // return right away without awaiting the sequence, and it observes any exception the
            // sequence throws. The sequence awaits each command before starting the next, with a
            // 25 ms pause between them.
            _ = Task.Run(async () =>
            {
                // The switch rows are called with false, and the input rows use SendCommand with
                // no argument. The storage-rate row instead uses ReadInitialValue.
                await liveStreamingRow.SendCommand(false);
                await Task.Delay(25);
                await researchStorageModeRow.SendCommand(false);
                await Task.Delay(25);
                await storageRateRow.ReadInitialValue();
                await Task.Delay(25);
                await minKeepEpisodeRow.SendCommand();
                await Task.Delay(25);
                // Lifetime data is fetched after the first four rows are loaded and before the
                // remaining ones.
                var lifeTimeData =
                    await BLECommand.SendCommandAsync<LifeTimeData>(DataTransferCommands.GetDeviceLifetimeData, _chargingNeoBeat);

                // BeginInvokeOnMainThread only queues the delegate, so the task would otherwise
                // carry on before the rows exist. The promise makes it wait.
                Device.BeginInvokeOnMainThread(() => 
                {

                    // Only accumulated clinical run time goes in the always-shown section. The
                    // other four values go into the expandable section.
                    LifeTimeDataSection.Children.Add
                    (
                        new ReadOnlyRow(GetFormattedDuration(lifeTimeData.AccumulatedClinicalRunTime),
                            Localization.AccumulatedClinicalRunTimePrompt, version)
                    );
                    
                    LifeTimeDataExpandSection.Children.Add
                    (
                        new ReadOnlyRow(GetFormattedDuration(lifeTimeData.AccumulatedTimeOnPatient),
                            Localization.AccumulatedTimeOnPatientPrompt, version)
                    );

                    // The counters are shown with ToString, while the two durations go through
                    // GetFormattedDuration.
                    LifeTimeDataExpandSection.Children.Add
                    (
                        new ReadOnlyRow(lifeTimeData.NumberOfInacivityTimeouts.ToString(),
                            Localization.NumberOfInactivityYimeoutsPrompt, version)
                    );

                    LifeTimeDataExpandSection.Children.Add
                    (
                        new ReadOnlyRow(lifeTimeData.NumberOfExitsDueToChargeMode.ToString(),
                            Localization.NumberOfExitsToChargeModePrompt, version)
                    );

                    LifeTimeDataExpandSection.Children.Add
                    (
                        new ReadOnlyRow(lifeTimeData.NumberOfExitsDueToLowBatter.ToString(),
                            Localization.NumberOfExitsDueToLowBatteryPrompt, version)
                    );

                    // Releases the background task that is awaiting lifeTimePromise.Task. Because
                    // it runs inside the queued delegate, all five rows exist before the reads
                    // continue.
                    lifeTimePromise.SetResult(true);

                });
                
                // Continues the remaining reads only after the main thread has finished adding the
                // lifetime rows.
                await lifeTimePromise.Task;
                await Task.Delay(25);

                await inactivityAnyPatientRow.SendCommand();
                await Task.Delay(25);
                await inactivityFirstPatientRow.SendCommand();
                await Task.Delay(25);
                await hrDisplayUpdateIntervalRow.SendCommand();
                await Task.Delay(25);
                await hrAverageBufferLengthRow.SendCommand();
                await Task.Delay(25);
                await ecgAmpSensitivityRow.SendCommand();
                await Task.Delay(25);
                await ecgAccSensitivityRow.SendCommand();
                await Task.Delay(25);
                await deepSleepLightThresholdRow.SendCommand();
                await Task.Delay(25);
                await deepSleepWakeLightThresholdRow.SendCommand();
                await Task.Delay(25);
                await lowBatteryVoltageThresholdRow.SendCommand();
                await Task.Delay(25);
                await criticalBatteryVoltageThresholdRow.SendCommand();
                await Task.Delay(25);
                await maxLedIntensityLevelRow.SendCommand();
                await Task.Delay(25);

                // The last read has no trailing delay. The clock command below follows it
                // directly.
                await motionActivateThresholdRow.SendCommand();
                // Sets the device's real-time clock to DateTime.Now, the phone's local time rather
                // than UTC. It is sent after every read in the sequence. It goes through
                // _viewModel.ChargingNeoBeat rather than the _chargingNeoBeat field that the rows
                // use.
                await BLECommand.SendCommandWithValueAsync<DateTime, DateTime> (ConfigCommands.SetRTCDateTime, _viewModel.ChargingNeoBeat, DateTime.Now);

            }).SafeFireAndForget();
        }

        #endregion
    }
}
