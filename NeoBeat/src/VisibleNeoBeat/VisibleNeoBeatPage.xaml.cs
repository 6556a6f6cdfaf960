/*
 * Lists the NeoBeat devices found by Bluetooth discovery in a pull-to-refresh list and turns user
 * taps into actions: connecting and opening the episodes or configuration page, or offering a DFU
 * firmware upgrade. VisibleNeoBeatViewModel owns the discovery and the list. The page reacts to
 * its events and to events from child pages. Most recovery paths (disconnect, connect timeout,
 * finished firmware update, manual refresh) do the same thing: Dispose the view model's discovery,
 * then call InitNeoBeatDiscovery to start it again. Child pages report unexpected disconnects by
 * serial number so the device can be dropped from the list.
 */
using System;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using NeoBeat.ViewComponents;
using NeoBeat.VisibleNeoBeat.Style;
using Xamarin.Essentials;
using Xamarin.Forms;
using NeoBeat.VisibleNeoBeat.NeoBeatConfig;
using NeoBeat.Episodes;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using NeoBeat.AppResources;
using NeoBeat.Util;
using Zalrevel.BLE;
using Plugin.DeviceInfo;
using Zalrevel.NeoBeat;

namespace NeoBeat.VisibleNeoBeat
{
    public partial class VisibleNeoBeatPage : ContentPage, IRemoveNeoBeatCallback
    {
        private VisibleNeoBeatViewModel _viewModel;
        private bool _isAskingForPermission = false;
        
        /// <summary>
        /// Android refresh throttle: once 30 seconds have passed since the last rescan, a refresh
        /// rescans and resets the counter; inside the window up to 3 more rescans are allowed.
        /// Example: refreshes at t=0, 5, 10 and 15 all rescan (count 0, 1, 2, 3). A refresh at t=20
        /// does nothing, because only 5 s have passed since t=15 and the count is 3.
        /// </summary>
        private const int _retriesWithinIntervalConstraint = 3;
        private const int _scanRefreshIntervalSeconds      = 30;
        
        /// <summary>
        /// Starts at construction time, so an Android refresh within the first 30 seconds on the
        /// page uses the retry counter. Each rescan moves it forward, which means the window is
        /// measured from the latest rescan rather than the first.
        /// </summary>
        private DateTime _lastScanTimeStamp                = DateTime.Now;
        private int _scanCount                             = 0;

        public VisibleNeoBeatPage()
        {
            InitializeComponent();
            
            NavigationPage.SetHasNavigationBar(this, false);

            BackgroundColor = StyleGuide.ContentBackground;

            // The bottom menu goes in column 0, row 2 of ContentGrid. Tapping any of its items
            // stops discovery (see BottomMenu_MenuItemClicked).
            var menu = new BottomMenu(BottomMenu.MenuItem.NeoBeat);
            menu.MenuItemClicked += BottomMenu_MenuItemClicked;
            ContentGrid.Children.Add(menu, 0, 2);

            _viewModel = new VisibleNeoBeatViewModel();
            _viewModel.NeoBeatInRange = true;
            _viewModel.Disconnected += Disconnected;
            _viewModel.ConnectTimeout += _viewModel_ConnectTimeout;
            _viewModel.NeoBeatInDfuModeFound += _viewModel_NeoBeatInDfuModeFound;
            _viewModel.NeoBeatsNotAvailable += _viewModel_NeoBeatsNotAvailable;

            BindingContext = _viewModel;

            // Rows are bound to the view model's VisibleNeoBeats collection, and each row is built
            // by CreateViewTemplate.
            var listView = new ListView()
            {
                ItemsSource = _viewModel.VisibleNeoBeats,
                ItemTemplate = new DataTemplate(CreateViewTemplate),
                RowHeight = (int)NeoBeatViewCell.RowHeight,
            };

            listView.ItemSelected += ListView_ItemSelected;
            listView.IsPullToRefreshEnabled = true;
            listView.Refreshing += (sender, e) =>
            {

                // Only Android is throttled; other platforms rescan on every pull.
                if (Device.RuntimePlatform == Device.Android)
                {
                    var timeSpan = DateTime.Now.Subtract(_lastScanTimeStamp);
                    if(timeSpan.TotalSeconds > _scanRefreshIntervalSeconds)
                    {
                        _viewModel.Dispose();
                        _viewModel.InitNeoBeatDiscovery();
                        _lastScanTimeStamp = DateTime.Now;
                        _scanCount = 0;
                    }
                    else if(_scanCount < _retriesWithinIntervalConstraint)
                    {
                        _viewModel.Dispose();
                        _viewModel.InitNeoBeatDiscovery();
                        _lastScanTimeStamp = DateTime.Now;
                        _scanCount++;
                    }
                }
                else
                {
                    _viewModel.Dispose();
                    _viewModel.InitNeoBeatDiscovery();
                }

                // The spinner is cleared straight away rather than when the scan finishes, and
                // this also happens when the throttle skipped the rescan.
                listView.IsRefreshing = false;
            };


            // firmwareUpgrader is an element from the XAML. Once it finishes, discovery starts
            // again, and this is how discovery resumes after the DFU path in AskForDfuUpgrade has
            // disposed it.
            firmwareUpgrader.FinishedUpdatingFirmware += FinishedUpdatingFirmware;
            MainContent.Children.Add(listView);
        }

        private void FinishedUpdatingFirmware(object sender, EventArgs e)
        {
            _viewModel.Dispose();
            _viewModel.InitNeoBeatDiscovery();
        }

        private void BottomMenu_MenuItemClicked(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }

        private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;

            var vm = e.SelectedItem as NeoBeatViewModel;
            // A row tap does something only for a device in DFU mode. Episode and settings actions
            // come from the cell's own events.
            if (vm?.DiscoveredNeobeat?.IsInDfuMode == true)
            {
                AskForDfuUpgrade(vm.DiscoveredNeobeat.Device, Localization.FirmwareUpdateNeededQuestionUserClicked, vm?.DiscoveredNeobeat?.FirmwareVersion);
            }
        }

        private void Disconnected(object sender, string e)
        {
            // The view model may raise this off the UI thread, so the UI change and the discovery
            // restart are posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                ActivityIndicator.IsVisible = false;
                _viewModel.Dispose();
                _viewModel.InitNeoBeatDiscovery();
            });
        }

        /// <summary>
        /// Same recovery as Disconnected: hide the indicator and restart discovery on the main
        /// thread.
        /// </summary>
        private void _viewModel_ConnectTimeout(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ActivityIndicator.IsVisible = false;
                _viewModel.Dispose();
                _viewModel.InitNeoBeatDiscovery();
            });
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.OnDisappearing();
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Restarts discovery when the view model reports that no devices are available. This
        /// handler does not call Dispose first, unlike the other restart paths.
        /// </summary>
        private async void _viewModel_NeoBeatsNotAvailable(object sender, EventArgs e)
        {
            _viewModel.InitNeoBeatDiscovery();
        }

        /// <summary>
        /// Bindings resolve against each row's NeoBeatViewModel. Paths with the
        /// "DiscoveredNeobeat." prefix reach into its nested DiscoveredNeobeatViewModel, for
        /// example "DiscoveredNeobeat.SerialNumber". The orange episode badge and the blue download
        /// icon share HasUnreadEpisodes, while the grey icon follows HasReadEpisodes. The charger
        /// and DFU symbols are bound to opposite flags, so only one shows. Both interceptors become
        /// visible while IsConnecting is true.
        /// </summary>
        private NeoBeatViewCell CreateViewTemplate()
        {
            var viewCell = new NeoBeatViewCell();
            var path = nameof(NeoBeatViewModel.DiscoveredNeobeat) + ".";
            viewCell.Interceptor.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsLinkedNotInRange));
            viewCell.AliasLabel.SetBinding(Label.TextProperty, nameof(NeoBeatViewModel.Alias));
            viewCell.AliasLabel.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.AliasIsSet));
            viewCell.SerialNumberLabel.SetBinding(Label.TextProperty, path + nameof(DiscoveredNeobeatViewModel.SerialNumber));
            viewCell.EpisodeStatus.OrangeCountBadge.SetBinding(Badge.TextProperty, path + nameof(DiscoveredNeobeatViewModel.NumberOfUnreadEpisodes));
            viewCell.EpisodeStatus.OrangeCountBadge.SetBinding(IsVisibleProperty, path + nameof(DiscoveredNeobeatViewModel.HasUnreadEpisodes));
            viewCell.EpisodeStatus.GreyDownloadEpisodesIcon.SetBinding(IsVisibleProperty, path + nameof(DiscoveredNeobeatViewModel.HasReadEpisodes));
            viewCell.EpisodeStatus.BlueDownloadEpisodesIcon.SetBinding(IsVisibleProperty, path + nameof(DiscoveredNeobeatViewModel.HasUnreadEpisodes));
            viewCell.ConfigStatus.OrangeCountBadge.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.FirmwareUpdateIsAvailable));
            viewCell.SignalStrengthIndicator.SetBinding(SignalStrengthIndicator.RssiProperty, path + nameof(DiscoveredNeobeatViewModel.Rssi));
            viewCell.SignalStrengthIndicator.SetBinding(SignalStrengthIndicator.ConnectedProperty, path + nameof(DiscoveredNeobeatViewModel.Connected));
            viewCell.NeoBeatIcon.NeoOnChargerSymbol.SetBinding(IsVisibleProperty, path + nameof(DiscoveredNeobeatViewModel.IsNotInDfuMode));
            viewCell.NeoBeatIcon.NeoInDfuModeSymbol.SetBinding(IsVisibleProperty, path + nameof(DiscoveredNeobeatViewModel.IsInDfuMode));
            viewCell.ConfigStatus.SettingsLayoutInterceptor.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsConnecting));
            viewCell.EpisodeStatusInterceptor.SetBinding(IsVisibleProperty, nameof(NeoBeatViewModel.IsConnecting));
            viewCell.SettingsClickedEvent += Neobeat_SettingsClickedEventAsync;
            viewCell.EpisodeClickedEvent += Neobeat_EpisodeClickedEvent;

            return viewCell;
        }

        private async void Neobeat_EpisodeClickedEvent(object sender, DiscoveredNeobeatViewModel discoveredNeobeat)
        {
            // A tap is ignored while a connection is in progress, which prevents two connects at
            // once.
            if (_viewModel.IsConnecting)
                return;

            ActivityIndicator.IsVisible = true;
            try
            {
                App.CurrentNeoBeat = await _viewModel.ConnectToNeoBeat(discoveredNeobeat);
                // The page is pushed only when ConnectToNeoBeat returns a device. A thrown
                // exception is logged with code NCNCT01 and the indicator is hidden.
                if (App.CurrentNeoBeat != null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        ActivityIndicator.IsVisible = false;
                        var page = new NeoBeatEpisodesPage();
                        // If the episodes page loses the device, it is removed from the list by
                        // serial number. A null or empty serial is ignored.
                        page.NeoBeatDisconnectedUnexpectedly += (s, serialNumber) =>
                        {
                            if (string.IsNullOrEmpty(serialNumber))
                                return;

                            _viewModel.RemoveNeoBeat(serialNumber);
                        };
                        await Navigation.PushAsync(page, false);
                    });
                }
            }
            catch (Exception exc)
            {
                Log.Error("Failed to connect to NeoBeat", exc, "NCNCT01");
                Device.BeginInvokeOnMainThread(() =>
                {
                    ActivityIndicator.IsVisible = false;
                });
            }
        }

        /// <summary>
        /// IsAskingForDfuUpgrade is true from the moment the alert is shown until the answer has
        /// been handled. It is cleared after both OK and Cancel. The alert's continuation is posted
        /// to the main thread because ContinueWith may run elsewhere.
        /// </summary>
        private void AskForDfuUpgrade(IDevice device, string text, Version firmwareVersion)
        {
            Log.Info("firmware.ugrade.dfu.ask-for-upgrade", tag: nameof(AskForDfuUpgrade));
            _viewModel.IsAskingForDfuUpgrade = true;
            DisplayAlert(Localization.FirmwareUpdateNeededTitle
                                    , text
                                    , Localization.Ok
                                    , Localization.Cancel).ContinueWith(answer => Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        if (answer.Result)
                                        {
                                            Log.Info("firmware.ugrade.dfu.ask-for-upgrade.ok-clicked", tag: nameof(AskForDfuUpgrade));
                                            // Discovery is stopped before the direct connect to
                                            // the device through its own adapter. A failed connect
                                            // is logged with code NCNCT03 and leaves dfuDevice
                                            // null.
                                            _viewModel.Dispose();

                                            IDevice dfuDevice = null;
                                            try
                                            {
                                                dfuDevice = await device.Adapter.ConnectToDeviceAsync(device);
                                                Log.Info("firmware.ugrade.dfu.connected-to-device", tag: nameof(AskForDfuUpgrade));
                                            }
                                            catch (Exception exc)
                                            {
                                                Log.Error("Failed to connect to NeoBeat in DFU mode", exc, "NCNCT03");
                                            }

                                            // The upgrade starts only after a connection succeeds.
                                            // Otherwise the user is told the connection failed and
                                            // discovery starts again.
                                            if (dfuDevice != null)
                                            {
                                                Log.Info("firmware.ugrade.dfu.start-upgrade", tag: nameof(AskForDfuUpgrade));
                                                // The firmware version read at discovery is passed
                                                // to the upgrader. Discovery is not restarted here;
                                                // that happens through FinishedUpdatingFirmware.
                                                firmwareUpgrader.UpgradeDevice(dfuDevice, null, firmwareVersion, true);
                                            }
                                            else
                                            {
                                                await DisplayAlert(Localization.FirmwareUpdateTitle, Localization.FirmwareConnectFailed, Localization.Ok);
                                                _viewModel.InitNeoBeatDiscovery();
                                            }
                                        }
                                        // After OK on a failed connect, this runs only once the
                                        // failure alert has been closed and discovery restarted.
                                        _viewModel.IsAskingForDfuUpgrade = false;
                                    }));

        }

        private void _viewModel_NeoBeatInDfuModeFound(object sender, DiscoveredNeobeatViewModel e)
        {
            // No DFU prompt is shown while App.IsUpgradingFirmware is set.
            if (App.IsUpgradingFirmware)
                return;

            AskForDfuUpgrade(e.Device, Localization.FirmwareUpdateNeededQuestionWeDiscovered, e.FirmwareVersion);
        }

        /// <summary>
        /// Like the episode handler: ignored while connecting, and a connect exception is logged
        /// with code NCNCT02. The config page receives this page as its IRemoveNeoBeatCallback. Its
        /// disconnect and firmware-finished events are wired back so the list is updated and
        /// discovery restarts.
        /// </summary>
        private async void Neobeat_SettingsClickedEventAsync(object sender, DiscoveredNeobeatViewModel discoveredNeobeat)
        {
            if (_viewModel.IsConnecting)
                return;

            ActivityIndicator.IsVisible = true;
            try
            {
                App.CurrentNeoBeat = await _viewModel.ConnectToNeoBeat(discoveredNeobeat);
                Device.BeginInvokeOnMainThread(async () =>
                {
                    ActivityIndicator.IsVisible = false;
                    var page = new NeoBeatConfigPage(this);
                    page.NeoBeatDisconnectedUnexpectedly += ConfigPage_NeoBeatDisconnectedUnexpectedly;
                    page.FinishedUpdatingFirmware += (s, e) => {
                        _viewModel.Dispose();
                        _viewModel.InitNeoBeatDiscovery();
                    };
                    await Navigation.PushAsync(page, false);
                });
            }
            catch (Exception exc)
            {
                Log.Error("Failed to connect to NeoBeat", exc, "NCNCT02");
                Device.BeginInvokeOnMainThread(() =>
                {
                    ActivityIndicator.IsVisible = false;
                });
            }

        }

        /// <summary>
        /// Drops an unexpectedly disconnected device from the list. Unlike RemoveNeoBeat, it does
        /// not record the serial in ShutdownNeoBeats.
        /// </summary>
        private void ConfigPage_NeoBeatDisconnectedUnexpectedly(object sender, string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return;

            _viewModel.RemoveNeoBeat(serialNumber);
        }

        /// <summary>
        /// Callback used through IRemoveNeoBeatCallback. It removes the device from the list and
        /// records its serial with the current time in the static ShutdownNeoBeats collection,
        /// which is shared across instances. A null or empty serial is ignored.
        /// </summary>
        public void RemoveNeoBeat(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
                return;

            _viewModel.RemoveNeoBeat(serialNumber);

            VisibleNeoBeatViewModel.ShutdownNeoBeats.Add(serialNumber, DateTime.Now);
        }
    }
}
