/*
 * Shows a firmware update for a BLE device inside this view. UpgradeDevice builds a fresh progress
 * bar, creates a FirmwareUpgrader, wires its estimator and DFU events to this view and then starts
 * it. Progress changes go to the bar, remaining-time text and state strings go to the labels, and
 * success or error ends in an alert. Once the alert is dismissed, the view raises
 * FinishedUpdatingFirmware and pops the navigation stack to its root. The serial number, version
 * and shutdown flag are kept in fields because the completion handlers run later and need them.
 */
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;
using NeoBeat.AppResources;
using NeoBeat.DFU;
using NeoBeat.Util;
using System;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NeoBeat.ViewComponents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FirmwareUpgraderView : ContentView
    {
        /// <summary>
        /// Starts as an empty lambda, so raising it works with no subscribers. As a public field it
        /// can also be replaced outright by a caller. It is raised with null event args.
        /// </summary>
        [SuppressMessage("ReSharper", "EventNeverSubscribedTo.Global")]
        public EventHandler FinishedUpdatingFirmware = (c, d) => { };

        [SuppressMessage("ReSharper", "NotAccessedField.Local")]
        private ProgressBar _progressBar;
        /// <summary>
        /// Set by UpgradeDevice before the upgrade starts, and read by DfuError and DfuSuccess when
        /// the upgrader reports back.
        /// </summary>
        private string _serialNumber;
        private Version _version;
        private bool _forceShutdown;

        public FirmwareUpgraderView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns at once, because all UI setup and the upgrader start are queued onto the main
        /// thread. Each call clears the container and builds a new bar and a new upgrader with its
        /// own handlers.
        /// </summary>
        public void UpgradeDevice(IDevice device, string serialNumber, Version version, bool forceShutdown = false)
        {
            _serialNumber = serialNumber;
            _version = version;
            _forceShutdown = forceShutdown;
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressBarContainer.Children.Clear();

                // The object initializer runs after ProgressBar's constructor has built its child
                // views, so the ProgressColor and ProgressBackgroundColor setters have views to
                // colour.
                _progressBar = new ProgressBar
                {
                    HeightRequest = 40,
                    ProgressColor = StyleGuideBase.NeoBeatBlue,
                    ProgressBackgroundColor = StyleGuideBase.LighterGray
                };

                ProgressBarContainer.Children.Add(_progressBar);

                IsVisible = true;
                ProgressBarEstimatedReaminingText.IsVisible = true;

                var fwUpgrader = new FirmwareUpgrader(device, _serialNumber, _version, _forceShutdown);
                // The handler reads the _progressBar field, not a captured local, so progress
                // always goes to the most recently created bar.
                fwUpgrader.RemainingTimeEstimator.PropertyChanged += (sender, propChangedEventArg) =>
                {
                    switch (propChangedEventArg.PropertyName)
                    {
                        case nameof(fwUpgrader.RemainingTimeEstimator.SmoothProgress):
                            // No marshalling is needed here because PublishProgress queues its own
                            // work onto the main thread.
                            _progressBar.PublishProgress(fwUpgrader.RemainingTimeEstimator.SmoothProgress);
                            break;
                        case nameof(fwUpgrader.RemainingTimeEstimator.EstimatedTimeRemainingFormatted):
                            {
                                // The label update is queued onto the main thread, as
                                // PublishProgress does for the bar.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    ProgressBarEstimatedReaminingText.Text = fwUpgrader.RemainingTimeEstimator.EstimatedTimeRemainingFormatted;
                                });
                                break;
                            }
                    }
                };
                
                // Handlers are attached before Start so that events raised once the upgrade runs
                // reach this view.
                fwUpgrader.DfuError += DfuError;
                fwUpgrader.DfuSuccess += DfuSuccess;
                fwUpgrader.DfuStateChange += DfuState;

                fwUpgrader.Start();
            });
        }

        private void DfuState(object sender, string state)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressBarText.Text = state;

                // The state string is compared with the localized text, so the remaining-time
                // label is hidden only if the upgrader passes exactly that resource string.
                if (state == Localization.FirmwareUpdateWaitingForReboot)
                {
                    ProgressBarEstimatedReaminingText.IsVisible = false;
                }
            });
        }

        private void DfuError(object sender, string errorMessage)
        {
            FirmwareCheckedManager.Remove(_serialNumber); //so that we can check again next time
            
            Device.BeginInvokeOnMainThread(() =>
            {
                IsVisible = false;

                // A null accept button and Ok as cancel give a single-button alert. With no
                // current application or main page, the null-conditional chain skips ContinueWith
                // as well, so neither FinishedUpdatingFirmware nor the pop to root happens.
                Application.Current?.MainPage?.DisplayAlert(Localization.Error, errorMessage, null, Localization.Ok).ContinueWith((task) =>
                {
                    // ContinueWith does not guarantee the main thread, so the event and the
                    // navigation are queued back onto it.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Log.Debug("Popping to root after DFU failure", "DfuError");

                        // Raised before PopToRootAsync, so subscribers run while this view is
                        // still on the navigation stack.
                        FinishedUpdatingFirmware?.Invoke(this, null);
                        await Navigation.PopToRootAsync();
                    });
                });
            });
        }

        private void DfuSuccess(object sender, EventArgs e)
        {
            FirmwareCheckedManager.Remove(_serialNumber); //so that we can check again next time

            Device.BeginInvokeOnMainThread(() =>
            {
                IsVisible = false;

                // The condition below groups as (_version != null && _version <= the BLE limit) ||
                // _forceShutdown. A null version with _forceShutdown false gets only the success
                // text, while _forceShutdown true adds the shutdown note whatever the version.
                var message = Localization.FirmwareUpdatedSuccessfully;

                //these Neo BLE devices with these firmware versions only boot into bonding mode if NeoBeat app shuts the Neo BLE down immediately after flashing new Nrf DFU bootloader firmware. FW version check is implemented as additional safeguard.
                if (_version != null && _version <= BLE.LastVersionToRequireShutdownAfterFlashToEnableBonding || _forceShutdown) 
                {
                    message += "\n\n" + Localization.ShutdownInfoTurnOnNeoBeatMessage;

                    Log.Debug("DfuSuccess. Appended text: " + message, "DfuSuccess");
                }

                // Same single-alert flow as DfuError: dismissal leads, via the main thread, to
                // FinishedUpdatingFirmware and a pop to root.
                Application.Current?.MainPage?.DisplayAlert(Localization.Success, message, Localization.Ok).ContinueWith((task) =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Log.Debug("Popping to root after DFU success", "DfuSuccess");

                        FinishedUpdatingFirmware?.Invoke(this, null);
                        await Navigation.PopToRootAsync();
                    });
                });

                // Logged right after the alert is requested and before the user dismisses it,
                // since the alert's task is not awaited here.
                Log.Debug("DfuSuccess. Displaying popup", "DfuSuccess");
            });
        }
    }
}
