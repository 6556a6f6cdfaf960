/*
 * Lists the episode files that the view model reports for the connected Neo-Beat device in a
 * sortable list, and downloads one episode or every episode not yet stored locally. The
 * constructor builds the list and its tappable column header, wires the download-all button, and
 * sets the initial sort and filter state. Header taps map a column's ClassId to a SortPriority for
 * the view model, and downloads run through DownloadEpisodes, which shows a transfer window driven
 * by a RemainingTimeEstimator. Cancelling disconnects the device on purpose; the Disconnected
 * handler then reconnects, while any other disconnect returns to the root page.
 */
using System;
using Zalrevel.BLE;
using NeoBeat.Episodes.Style;
using NeoBeat.Episodes.ViewModel;
using NeoBeat.Util;
using Xamarin.Forms;
using NeoBeat.DependencyServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalrevel.NeoBeat.Files;
using NeoBeat.ViewComponents;
using NeoBeat.Episodes.EpisodeDetails;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using NeoBeat.Models.Db;
using Zalrevel.NeoBeat.Forms;
using Device = Xamarin.Forms.Device;
using Icon = Zalrevel.NeoBeat.Forms.Icon;

namespace NeoBeat.Episodes
{
    /// <summary>
    ///     This page will show all uploaded episodes on the connected Neo-Beat device.
    /// </summary>
    public partial class NeoBeatEpisodesPage : ContentPage
    {
        public static Version FirstVersionToSupportFileTransfer = new Version(1,2,1,4);
        private readonly NeoBeatEpisodesViewModel _viewModel;
        /// <summary>
        /// Raised with the device number once the user closes the disconnect message, before the
        /// page pops to root. The empty default delegate means the event never starts out null.
        /// </summary>
        public EventHandler<string> NeoBeatDisconnectedUnexpectedly = (c, d) => { };
        /// <summary>
        /// These ClassId values are set on the header column containers, and SortClicked and
        /// GetSortPriority map them back to a column and its icon label.
        /// </summary>
        private const string DateTimeColumnId = "DateTimeColumnId";
        private const string OnPatientTimeColumnId = "OnPatientTimeColumnId";
        private const string StatusColumnId = "StatusColumnId";

        /// <summary>
        /// These are created in CreateHeader. The ListView initializer calls CreateHeader before
        /// SetInitialSortState runs, so they exist by the time they are used.
        /// </summary>
        private Label _sortByDateTimeLabel;
        private Label _sortByOnPatientTimeLabel;
        private Label _sortByEpisodeStatusLabel;
        /// <summary>
        /// A new estimator is made for each download. CancelEpisodeDownload writes ProcessCancelled
        /// on the instance from the latest download.
        /// </summary>
        private RemainingTimeEstimator _remainingTimeEstimator;
        private NeoBeat.ViewComponents.ProgressBar _progressBar;

        /// <summary>
        /// When this is true, a disconnect pops straight to root without showing a message.
        /// </summary>
        private bool _backButtonPressed;

        public NeoBeatEpisodesPage()
        {
            InitializeComponent();

            DependencyService.Get<IScreenLockManager>().DisableScreenLock(true);
            _viewModel = new NeoBeatEpisodesViewModel(App.CurrentNeoBeat);

            // The column names must match the SortPriority member names, because SortClicked looks
            // up icons with sortPriority.ToString().
            _viewModel.AddSortColumns("ByDate", true);
            _viewModel.AddSortColumns("OnPatientTime", true);
            _viewModel.AddSortColumns("EpisodeStatus", true);

            // Building the header here also creates the three sort icon labels. Each row is built
            // by CreateViewTemplate and bound to an item of FileInfoList.
            var episodesListView = new ListView
            {
                Header = CreateHeader(),
                SeparatorColor = StyleGuideBase.Gray,
                ItemsSource = _viewModel.FileInfoList,
                ItemTemplate = new DataTemplate(CreateViewTemplate),
                RowHeight = (int)NeoBeatEpisodeViewCell.RowHeight,
                Margin = App.IsPhone ? new Thickness(8, 0, 8, 0) : new Thickness(16, 0, 16, 0),
                BackgroundColor = Color.White
            };
            // The handler clears the selection at once, so rows never stay highlighted and tapping
            // the same row again raises the event again.
            episodesListView.ItemSelected += ListView_ItemSelected;
            MainContent.Children.Add(episodesListView);
            // Unread episodes load off the UI thread, and the visibility rule is then applied on
            // the main thread using the switch's state at that moment. Content is shown when the
            // filter is on and some episode was never transferred, or when the filter is off and
            // the cache is not empty. For example, with the filter on and no never-transferred
            // episodes, it is hidden.
            _viewModel.GetUnreadEpisodes().ContinueWith(task =>
                Device.BeginInvokeOnMainThread(() =>
                {
                    _viewModel.FilterSwitchToggleState = FilerSwitch.IsToggled;
                    _viewModel.MainContentVisibilityState =
                        (_viewModel.HasNeverTransferredEpisodes && _viewModel.FilterSwitchToggleState) ||
                        (_viewModel.AllFilesCollectionCache.Count > 0 && !_viewModel.FilterSwitchToggleState);
                })
            );

            BindingContext = _viewModel;
            NeoBeatIcon.FontFamily = Zalrevel.NeoBeat.Forms.Icon.NeoBeatOnCharger.FontName;
            NeoBeatIcon.Text = Zalrevel.NeoBeat.Forms.Icon.NeoBeatOnCharger.Symbol.ToString();

            DownloadIcon.Text = Zalrevel.NeoBeat.Forms.Icon.DownloadTwo.Symbol.ToString();
            DownloadIcon.FontFamily = Zalrevel.NeoBeat.Forms.Icon.DownloadTwo.FontName;

            DownloadAllEpisodesButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // Uses the same firmware gate as the per-row download button in
                    // CreateViewTemplate.
                    if (_viewModel.FirmwareVersion >= FirstVersionToSupportFileTransfer)
                    {
                        // All files not yet stored locally go into one batch. The returned task is
                        // not awaited, so the command returns while the transfer runs.
                        var filesToDownload = _viewModel.GetNoneLocalFileInfo();
                        DownloadEpisodes(filesToDownload);
                        return;
                    }

                    var inputBox = new InputBoxDefinition(AppResources.Localization.FileTransfer, AppResources.Localization.FileTransferNotPossibleMessage,
                        AppResources.Localization.Ok, string.Empty, false, true, null, false, 0);
                    inputBox.Show();
                })
            });

            // The date column starts with a visible sort icon, and the other two icons stay
            // hidden.
            SetInitialSortState();

            // The switch is set before the Toggled handler is attached, so this initial value does
            // not call ToggleEpisodeList.
            FilerSwitch.IsToggled = true;
            _viewModel.FilterSwitchToggleState = true;
            FilerSwitch.Toggled += EpisodeFilterSwitchToggled;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Removing the handler before adding it keeps exactly one subscription when the page
            // appears again, for example after returning from the details page, which unsubscribes
            // first.
            _viewModel.ChargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
            _viewModel.ChargingNeoBeat.Disconnected += ChargingNeoBeat_Disconnected;
        }

        protected override void OnDisappearing()
        {
            _viewModel.ChargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
            base.OnDisappearing();
        }

        private void ChargingNeoBeat_Disconnected(object sender, string e)
        {
            // Unsubscribing first stops a further disconnect during the reconnect from re-entering
            // here. The handler is attached again only after a reconnect that does not fault.
            _viewModel.ChargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
            // This is the cancel path: CancelEpisodeDownload set the flag and then disconnected.
            // Clearing the flag makes the next disconnect count as unexpected.
            if (_viewModel.ChargingNeoBeat.FileTransferCancelRequested)
            {
                _viewModel.ChargingNeoBeat.FileTransferCancelRequested = false;

                // After a 2000 ms delay the device reconnects on the main thread. If the reconnect
                // does not fault, the handler is restored and the transfer window closes;
                // DownloadEpisodes leaves that window open on cancel. If it faults, the disconnect
                // message is shown and the page pops to root.
                Task.Delay(2000).ContinueWith(delayTask =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var reconnectTask = _viewModel.ChargingNeoBeat.ConnectAndSetupCommandCharacteristicsAsync();
                        reconnectTask.ContinueWith(task => {
                            _viewModel.ChargingNeoBeat.Disconnected += ChargingNeoBeat_Disconnected;
                            CloseDownloadWindow();
                        }, TaskContinuationOptions.NotOnFaulted);

                        reconnectTask.ContinueWith(failedTaskCallback => ShowDisconnectMsgAndPopToRoot(), TaskContinuationOptions.OnlyOnFaulted);
                    });
                });

            } else if (_backButtonPressed)
            {
                Device.BeginInvokeOnMainThread(() => Navigation.PopToRootAsync(true));
            }
            else
            {
                ShowDisconnectMsgAndPopToRoot();
            }
        }

        /// <summary>
        /// Shows the disconnect popup on the main thread. Closing it raises
        /// NeoBeatDisconnectedUnexpectedly first and then pops to root.
        /// </summary>
        private void ShowDisconnectMsgAndPopToRoot()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var disconnectInputBox = new InputBoxDefinition(
                    AppResources.Localization.NeoBeatDisconnected, string.Empty,
                    AppResources.Localization.Ok, string.Empty, false, true, null, false, 0);
                disconnectInputBox.PopupClosed += async(s, args) => {
                    NeoBeatDisconnectedUnexpectedly?.Invoke(this, _viewModel.NeoBeatNumber);
                    await Navigation.PopToRootAsync(true);
                };
                disconnectInputBox.Show();
            });
        }

        /// <summary>
        /// Runs only for user toggles after construction. It updates the state and the list, then
        /// applies the same visibility rule as the constructor.
        /// </summary>
        private void EpisodeFilterSwitchToggled(object sender, ToggledEventArgs e)
        {
            _viewModel.FilterSwitchToggleState = e.Value;
            _viewModel.ToggleEpisodeList(e.Value);
            _viewModel.MainContentVisibilityState = (_viewModel.HasNeverTransferredEpisodes && _viewModel.FilterSwitchToggleState) || (_viewModel.AllFilesCollectionCache.Count > 0 && !_viewModel.FilterSwitchToggleState);
        }

        private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }

        #region ListView Headers

        /// <summary>
        /// The header is a three-column grid with star widths 0.25, 0.5 and 0.25, so the middle
        /// column gets half the width. A thin gray line sits below it. The header height is 0.66
        /// times LocalEpisodeViewCell.RowHeight, so a row height of 60 gives 39.6.
        /// </summary>
        private StackLayout CreateHeader()
        {
            var headerContainer = new StackLayout
            {
                HeightRequest = LocalEpisodeViewCell.RowHeight * 0.66,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical
            };

            var headerGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnDefinitions =
                {
                    new ColumnDefinition{Width = new GridLength(0.25, GridUnitType.Star)},
                    new ColumnDefinition{Width = new GridLength(0.5, GridUnitType.Star)},
                    new ColumnDefinition{Width = new GridLength(0.25, GridUnitType.Star)}
                }
            };

            // Each column is a tappable container tagged with its ClassId, holding a text label
            // followed by its sort icon.
            var dateTimeColumnLabel = GetColumnHeaderContainer(DateTimeColumnId);
            _sortByDateTimeLabel = GetSortIcon();

            dateTimeColumnLabel.Children.Add(GetLabel(AppResources.Localization.EpisodesColumHeaderStart));
            dateTimeColumnLabel.Children.Add(_sortByDateTimeLabel);

            var durationOnPatientColumnLabel = GetColumnHeaderContainer(OnPatientTimeColumnId);
            _sortByOnPatientTimeLabel = GetSortIcon();

            durationOnPatientColumnLabel.Children.Add(GetLabel(AppResources.Localization.EpisodesColumHeaderDurationPatientTime));
            durationOnPatientColumnLabel.Children.Add(_sortByOnPatientTimeLabel);

            var statusColumnLabel = GetColumnHeaderContainer(StatusColumnId);
            _sortByEpisodeStatusLabel = GetSortIcon();

            statusColumnLabel.Children.Add(GetLabel(AppResources.Localization.EpisodeColumnHeaderStatus));
            statusColumnLabel.Children.Add(_sortByEpisodeStatusLabel);
            
            // The arguments are view, column and row, which places the three columns left to right
            // in row 0.
            headerGrid.Children.Add(dateTimeColumnLabel, 0, 0);
            headerGrid.Children.Add(durationOnPatientColumnLabel, 1, 0);
            headerGrid.Children.Add(statusColumnLabel, 2, 0);
            
            headerContainer.Children.Add(headerGrid);

            var separator = new BoxView
            {
                HeightRequest = 0.5,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = StyleGuideBase.Gray
            };

            headerContainer.Children.Add(separator);

            return headerContainer;
        }

        /// <summary>
        /// Hides every sort icon, then shows the date icon using the symbol and font that the view
        /// model returns for "ByDate".
        /// </summary>
        private void SetInitialSortState()
        {
            ResetSortLabels();
            var iconForSortPriority = _viewModel.GetIconForSortPriority("ByDate");
            _sortByDateTimeLabel.Text = iconForSortPriority.Symbol.ToString();
            _sortByDateTimeLabel.FontFamily = iconForSortPriority.FontName;
            _sortByDateTimeLabel.IsVisible = true;
        }

        private void ResetSortLabels()
        {
            _sortByDateTimeLabel.IsVisible = false;
            _sortByOnPatientTimeLabel.IsVisible = false;
            _sortByEpisodeStatusLabel.IsVisible = false;
        }

        /// <summary>
        /// Starts with the SortVerticalLight icon. SortClicked later replaces its text and font
        /// with the icon the view model returns.
        /// </summary>
        private Label GetSortIcon()
        {
            var label = GetFontIcon(Zalrevel.NeoBeat.Forms.Icon.SortVerticalLight, App.IsPhone);
            label.VerticalOptions = LayoutOptions.FillAndExpand;
            label.VerticalTextAlignment = TextAlignment.Center;
            label.TextColor = StyleGuideBase.LightGrayText;
            return label;
        }

        /// <summary>
        /// A tap on the container goes to SortClicked, which identifies the column by ClassId.
        /// </summary>
        private StackLayout GetColumnHeaderContainer(string classId)
        {
            var container = new TouchableStackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal
            };
            container.ClassId = classId;
            container.OnClick += SortClicked;
            return container;
        }

        /// <summary>
        /// Handles only StackLayout senders. It hides every icon and then maps the ClassId; an
        /// unknown ClassId gives null, which leaves all icons hidden and skips the sort. The label
        /// choice falls back to the date label, which GetSortPriority only allows for
        /// DateTimeColumnId. The icon is looked up by the enum name before the view model sorts.
        /// </summary>
        private void SortClicked(object sender, EventArgs e)
        {
            if (sender is StackLayout)
            {
                var stackLayout = (StackLayout) sender;

                ResetSortLabels();
                var sortPriority = GetSortPriority(stackLayout.ClassId);
                if (sortPriority != null)
                {
                    var sortLabel = stackLayout.ClassId == OnPatientTimeColumnId ? _sortByOnPatientTimeLabel
                        : stackLayout.ClassId == StatusColumnId ? _sortByEpisodeStatusLabel
                        : _sortByDateTimeLabel;

                    var iconForSortPriority = _viewModel.GetIconForSortPriority(sortPriority.ToString());
                    sortLabel.Text = iconForSortPriority.Symbol.ToString();
                    sortLabel.FontFamily = iconForSortPriority.FontName;
                    sortLabel.IsVisible = true;
                    _viewModel.Sort((SortPriority) sortPriority);
                }
            }
        }

        private SortPriority? GetSortPriority(string stackLayoutClassId)
        {
            switch (stackLayoutClassId)
            {
                case DateTimeColumnId: return SortPriority.ByDate;
                case OnPatientTimeColumnId: return SortPriority.OnPatientTime;
                case StatusColumnId: return SortPriority.EpisodeStatus;
            }

            return null;
        }

        /// <summary>
        /// The font is 0.7 times the default size on phones, so a default of 14 becomes 9.8.
        /// </summary>
        private Label GetLabel(string labelText)
        {
            var label = new Label
            {
                Text = labelText,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = StyleGuideBase.LightGrayText,
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * (App.IsPhone ? 0.7: 1)
            };
            return label;
        }

        /// <summary>
        /// Sizing depends on App.IsPhone, with the same 0.7 phone factor as GetLabel.
        /// </summary>
        public Label GetFontIcon(Icon icon, bool isPhone)
        {
            var label = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)) * (App.IsPhone ? 0.7 : 1),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontFamily = icon.FontName,
                VerticalTextAlignment = TextAlignment.Center,
                Text = icon.Symbol.ToString(),
                TextColor = StyleGuideBase.DarkGreyText
            };
            return label;
        }

        #endregion ListView Headers

        #region Template Cell

        /// <summary>
        /// Creates one cell per row and binds its labels to item properties by name. A single
        /// download wraps the file in a one-item list, so DownloadEpisodes treats it as a single
        /// transfer.
        /// </summary>
        private object CreateViewTemplate()
        {
            var cell = new NeoBeatEpisodeViewCell();

            cell.DateLabel.SetBinding(Label.TextProperty, "FormattedDate");
            cell.TimeLabel.SetBinding(Label.TextProperty, "FormattedTime");
            cell.DurationOnPatientLabel.SetBinding(Label.TextProperty, "EpisodeDurationOnPatientDisplayable");
            cell.DownloadLabel.SetBinding(Label.TextColorProperty, "FileStatusColor");
            cell.DownloadLabel.SetBinding(Label.TextProperty, "FileStatusText");
            cell.DownloadLabel.SetBinding(Label.FontFamilyProperty, "FileStatusFontFamily");

            cell.DownloadClicked += (sender, fileInfoViewModel) =>
            {
                if (_viewModel.FirmwareVersion >= FirstVersionToSupportFileTransfer)
                {
                    DownloadEpisodes(new List<FileInfo> { fileInfoViewModel.FileInfo });
                    return;
                }

                var inputBox = new InputBoxDefinition(AppResources.Localization.FileTransfer,
                    AppResources.Localization.FileTransferNotPossibleMessage,
                    AppResources.Localization.Ok, string.Empty, false, true, null, false, 0);
                inputBox.Show();
            };
            cell.EpisodeDataClicked += FileInfoCell_EpisodeDataClicked;
            return cell;
        }

        /// <summary>
        /// Opens details only for episodes already stored locally, found in the local database by
        /// timestamp; if nothing is found, nothing happens. The Disconnected handler is detached
        /// before the push so this page does not react while the details page is shown, and
        /// OnAppearing attaches it again on return.
        /// </summary>
        private async void FileInfoCell_EpisodeDataClicked(object sender, NeoBeatFileInfoModel model)
        {
            if (!model.EpisodeExistsLocally)
            {
                return;
            }

            var episodeFromDb = await EpisodeDatabaseProvider.Database.GetEpisodeByTimestamp(model.TimeStamp);
            if (episodeFromDb != null)
            {
                _viewModel.ChargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
                var page = new EpisodeDetailsPage(episodeFromDb, _viewModel.ChargingNeoBeat, false);
                await Navigation.PushAsync(page);
            }
        }

        #endregion Template Cell

        #region Actions

        private async Task DownloadEpisodes(List<FileInfo> filesToDownload)
        {
            // This flag is true only for batches of more than one file; one file gives false.
            _viewModel.TransferAllUnreadClicked = filesToDownload.Count > 1;
            _viewModel.TransferIsRunning = true;

            // The estimator receives the number of files. Its PropertyChanged events feed the
            // progress text, the remaining time and the bar.
            _remainingTimeEstimator = new RemainingTimeEstimator(AppResources.Localization.CancellingFileTransfer, AppResources.Localization.FirmwareTimeRemaining, filesToDownload.Count(), false);

            _progressBar = new NeoBeat.ViewComponents.ProgressBar
            {
                HeightRequest = 40,
                ProgressColor = StyleGuideBase.NeoBeatBlue,
                ProgressBackgroundColor = StyleGuideBase.LighterGray
            };

            // The window setup touches views, so it runs on the main thread; the estimator and
            // progress bar are created above so the PropertyChanged handler below can use them
            // right away. The first remaining-time text is set before the transfer can report one.
            _viewModel.SingleEpisodeDownloadEtaDisplayable = AppResources.Localization.InitializingRemainingTime;
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressBarContainer.Children.Clear();
                ProgressBarContainer.Children.Add(_progressBar);
                FileTransferWindow.IsVisible = true;

                var episodesCount = filesToDownload.Count;
                // Exactly one file uses the singular format string; any other count uses the
                // plural one.
                _viewModel.FileTransferTitleText = episodesCount == 1
                    ? string.Format(AppResources.Localization.DownloadEpisodeSinglePresentTense, episodesCount)
                    : string.Format(AppResources.Localization.DownloadEpisodePluralPresentTense, episodesCount);

                // The back button stays hidden during the transfer, and CloseDownloadWindow shows
                // it again.
                SetBackButtonVisibility(false);
            });

            // Only these three property names are mapped; other names are ignored. The
            // null-conditional call drops progress that arrives after CloseDownloadWindow has set
            // the bar to null.
            _remainingTimeEstimator.PropertyChanged += (sender, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(RemainingTimeEstimator.PartIndexString):
                        _viewModel.FileTransferProgressText = $"{AppResources.Localization.Progress}: {_remainingTimeEstimator.PartIndexString} {AppResources.Localization.EpisodesMenuItem.ToLower()} {AppResources.Localization.DownloadPastTense.ToLower()}";
                        return;
                    case nameof(RemainingTimeEstimator.EstimatedTimeRemainingFormatted):
                        _viewModel.SingleEpisodeDownloadEtaDisplayable = _remainingTimeEstimator.EstimatedTimeRemainingFormatted;
                        return;
                    case nameof(RemainingTimeEstimator.SmoothProgress):
                        _progressBar?.PublishProgress(_remainingTimeEstimator.SmoothProgress);
                        return;
                }
            };

            Log.Debug("Download episode(s) clicked", nameof(DownloadEpisodes));

            // This waits for the whole transfer, whether it completes, is cancelled or fails, so the
            // steps below run in each case.
            try
            {
                await _viewModel.TransferFiles(filesToDownload, _remainingTimeEstimator, _viewModel.FirmwareVersion);
            }
            catch (Exception ex)
            {
                // The failure is logged with the code EPTR01 and not rethrown, so the cleanup
                // below still runs.
                Log.Error("Episode transfer failed", ex, "EPTR01");
            }

            // A cancelled transfer keeps the window ("Cancelling…") until the reconnect closes it.
            if (!_remainingTimeEstimator.ProcessCancelled) CloseDownloadWindow();
            // Both counts are recomputed from a list copy of FileInfoList. After that, episode
            // upload starts if a user is logged in.
            _viewModel.UpdateNumberOfEpisodesToDownload(_viewModel.FileInfoList.ToList());
            _viewModel.UpdateNeverTransferredEpisodes(_viewModel.FileInfoList.ToList());
            App.StartEpisodeUploadIfLoggedIn();
        }

        /// <summary>
        /// Runs on the main thread. It removes and drops the progress bar, shows the back button
        /// again and hides the transfer window. It is reached after a transfer that was not
        /// cancelled, or after a successful reconnect following a cancel.
        /// </summary>
        private void CloseDownloadWindow()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ProgressBarContainer.Children.Clear();
                _progressBar = null;
                SetBackButtonVisibility(true);
                FileTransferWindow.IsVisible = false;
            });
        }

        private void SetBackButtonVisibility(bool visible)
        {
            NavigationPage.SetHasBackButton(this, visible);
        }

        /// <summary>
        /// The cancel flag must be set before the disconnect so ChargingNeoBeat_Disconnected takes
        /// the reconnect path. TransferIsRunning becomes false and ProcessCancelled becomes true,
        /// and ProcessCancelled stops DownloadEpisodes from closing the window itself.
        /// </summary>
        private async void CancelEpisodeDownload(object sender, EventArgs e)
        {
            _viewModel.ChargingNeoBeat.HandleFileTransferCancelRequested();
            _viewModel.ChargingNeoBeat.FileTransferCancelRequested = true;
            _viewModel.TransferIsRunning = !_viewModel.ChargingNeoBeat.FileTransferCancelRequested;
            _remainingTimeEstimator.ProcessCancelled = _viewModel.ChargingNeoBeat.FileTransferCancelRequested;
            await _viewModel.ChargingNeoBeat.DisconnectAsync();
        }
        #endregion Actions
    }
}
