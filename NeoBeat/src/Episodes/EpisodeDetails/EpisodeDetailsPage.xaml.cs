using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NeoBeat.AppResources;
using NeoBeat.DependencyServices;
using NeoBeat.Episodes.EpisodeDetails.Graph;
using NeoBeat.Episodes.EpisodeDetails.Graph.AccEnergy;
using NeoBeat.Episodes.EpisodeDetails.Graph.Acceleration;
using NeoBeat.Episodes.EpisodeDetails.Graph.Ecg;
using NeoBeat.Episodes.EpisodeDetails.Graph.HeartRate;
using NeoBeat.Episodes.EpisodeDetails.Graph.Motion;
using NeoBeat.Episodes.EpisodeDetails.Graph.Orientation;
using NeoBeat.Episodes.EpisodeDetails.Graph.SignalQuality;
using NeoBeat.Episodes.EpisodeDetails.Graph.TimeLine;
using NeoBeat.Models.Db;
using NeoBeat.ViewComponents;
using OxyPlot.Axes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using Log = Zalrevel.BLE.Log;

namespace NeoBeat.Episodes.EpisodeDetails
{
    /// <summary>
    /// One episode: its details, the case id and clinical flag edits, and the charts. All charts
    /// follow the time window of the one being zoomed or panned; the timeline's Reset button puts
    /// them all back. The raw data switch trades the activity and orientation charts for the ECG,
    /// signal quality and acceleration charts.
    /// </summary>
    public partial class EpisodeDetailsPage : ContentPage, ILoadingVisibilityCallback
    {
        public EventHandler<DbEpisode> EpisodeChanged = delegate { };
        public EventHandler<DbEpisode> DeleteEpisode = delegate { };

        private readonly EpisodeDetailsViewModel _viewModel;
        private readonly ChargingNeoBeat _chargingNeoBeat;
        private readonly List<Tuple<Chart, Action<LinearAxis>, Action>> _charts = new List<Tuple<Chart, Action<LinearAxis>, Action>>();
        private TimeLineAxisView _timeLine;
        private bool _syncingAxes;

        /// <summary>
        /// isLocal is true when opened from the stored episodes list, the only place that handles
        /// DeleteEpisode; the delete icon shows only then. A connected device, when given, is
        /// watched for an unexpected disconnect while the page is shown.
        /// </summary>
        public EpisodeDetailsPage(DbEpisode episode, ChargingNeoBeat chargingNeoBeat, bool isLocal)
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            _chargingNeoBeat = chargingNeoBeat;
            _viewModel = new EpisodeDetailsViewModel(episode);
            BindingContext = _viewModel;

            SetIcon(CalendarIcon, Zalrevel.NeoBeat.Forms.Icon.Calendar);
            SetIcon(WatchIcon, Zalrevel.NeoBeat.Forms.Icon.StopWatch);
            SetIcon(NeoBeatIcon, Zalrevel.NeoBeat.Forms.Icon.NeoBeatIconWithHeart);
            SetIcon(ShareIcon, Zalrevel.NeoBeat.Forms.Icon.Share);
            SetIcon(DeleteIcon, Zalrevel.NeoBeat.Forms.Icon.DeleteTrash);
            DeleteIcon.IsVisible = isLocal;
            DeleteIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => DeleteEpisode?.Invoke(this, _viewModel.Episode)) });
            ShareIcon.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await ShareEpisodeAsync()) });

            var toolbar = new CustomSwitchToolbar(Localization.EpisodesPageTitle, "Raw data");
            toolbar.BackPressed += async (s, e) => await Navigation.PopAsync();
            toolbar.Switch.IsEnabled = true;
            toolbar.Switch.Toggled += (s, e) =>
            {
                RawDataOnContainer.IsVisible = e.Value;
                RawDataOffContainer.IsVisible = !e.Value;
            };
            ToolBarContainer.Children.Add(toolbar);

            AddChart(HeartRateGraphContainer, () => new HeartRateChart(episode), c => c.SetScale, c => c.ReSetScale);
            AddChart(ActivityContainer, () => new ActivityChart(episode), c => c.SetScale, c => c.ReSetScale);
            AddChart(OrientationContainer, () => new OrientationChart(episode), c => c.SetScale, c => c.ReSetScale);
            AddChart(EcgContainer, () => new EcgChart(episode), c => c.SetScale, c => c.ReSetScale);
            AddChart(SignalQualityContainer, () => new SignalQualityChart(episode), c => c.SetScale, c => c.ReSetScale);
            AddChart(AccelerationEnergyContainer, () => new AccEnergyChart(episode), c => c.SetScale, c => c.ReSetScale);
            AddChart(AccelerationContainer, () => new AccelerationChart(episode), c => c.SetScale, c => c.ReSetScale);
            _timeLine = AddChart(TimeLineContainer, () => new TimeLineAxisView(episode), c => axis => c.SetScale(axis, episode.Inactivity), c => c.ReSetScale);
            if (_timeLine != null)
                _timeLine.ResetClicked += (s, e) => ResetAllScales();

            // The timeline sits over the scroll view: right under the top section, then pinned to
            // the top once that section has scrolled away. The charts leave room for it.
            TimeLine.SizeChanged += (s, e) =>
            {
                ChartContainer.Padding = new Thickness(0, TimeLine.Height, 0, 0);
                PlaceTimeLine();
            };
            TopContentContainer.SizeChanged += (s, e) => PlaceTimeLine();
            MyScrollView.Scrolled += (s, e) => PlaceTimeLine();
        }

        private static void SetIcon(Label label, Zalrevel.NeoBeat.Forms.Icon icon)
        {
            label.Text = icon.Symbol.ToString();
            label.FontFamily = icon.FontName;
        }

        private void PlaceTimeLine()
        {
            TimeLine.TranslationY = Math.Max(0, TopContentContainer.Height - MyScrollView.ScrollY);
        }

        /// <summary>
        /// A chart that cannot be built from the episode's data is left out and logged.
        /// </summary>
        private T AddChart<T>(Layout<View> container, Func<T> create, Func<T, Action<LinearAxis>> setScale, Func<T, Action> resetScale) where T : Chart
        {
            T chart;
            try
            {
                chart = create();
            }
            catch (Exception ex)
            {
                Log.Error("episode_details.chart_failed", ex, "EDP01", new Dictionary<string, string> {{"chart", typeof(T).Name}});
                return null;
            }

            container.Children.Add(chart);
            _charts.Add(Tuple.Create((Chart) chart, setScale(chart), resetScale(chart)));
            chart.AxisChanged += (s, e) => SyncScales(chart, s as LinearAxis);
            // While a finger is on a plot the page must not scroll, so the gesture pans the plot.
            chart.TouchStarted += (s, e) => MyScrollView.Orientation = ScrollOrientation.Neither;
            chart.TouchCompleted += (s, e) => MyScrollView.Orientation = ScrollOrientation.Vertical;
            return chart;
        }

        /// <summary>
        /// Gives every other chart the time window of the axis that changed. Their own axis
        /// changes while following are ignored, so the charts do not echo each other.
        /// </summary>
        private void SyncScales(Chart source, LinearAxis axis)
        {
            if (_syncingAxes || axis == null)
                return;

            _syncingAxes = true;
            try
            {
                foreach (var chart in _charts)
                {
                    if (chart.Item1 != source)
                        RunIgnoringMissingPlot(() => chart.Item2(axis));
                }
            }
            finally
            {
                _syncingAxes = false;
            }

            if (_timeLine != null)
                _timeLine.ResetButtonContainer.IsVisible = true;
        }

        private void ResetAllScales()
        {
            _syncingAxes = true;
            try
            {
                foreach (var chart in _charts)
                    RunIgnoringMissingPlot(chart.Item3);
            }
            finally
            {
                _syncingAxes = false;
            }

            _timeLine.ResetButtonContainer.IsVisible = false;
        }

        /// <summary>
        /// Charts of an episode without samples of their kind have no plot; their scale
        /// methods then do nothing, and any that still throws is ignored here.
        /// </summary>
        private static void RunIgnoringMissingPlot(Action action)
        {
            try
            {
                action();
            }
            catch (NullReferenceException)
            {
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (_chargingNeoBeat != null)
            {
                _chargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
                _chargingNeoBeat.Disconnected += ChargingNeoBeat_Disconnected;
            }
        }

        protected override void OnDisappearing()
        {
            if (_chargingNeoBeat != null)
                _chargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
            base.OnDisappearing();
        }

        private void ChargingNeoBeat_Disconnected(object sender, string e)
        {
            _chargingNeoBeat.Disconnected -= ChargingNeoBeat_Disconnected;
            Device.BeginInvokeOnMainThread(() =>
            {
                var popup = new InputBoxDefinition(Localization.NeoBeatDisconnected, string.Empty, Localization.Ok, string.Empty, false, true, null, false, 0);
                popup.PopupClosed += async (s, args) => await Navigation.PopToRootAsync(true);
                popup.Show();
            });
        }

        void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            _viewModel.EpisodeId = e.NewTextValue;
        }

        /// <summary>
        /// Stores the case id and clinical flag. The row is replaced as a whole, which is the
        /// database's way of updating an episode, and it goes back to not uploaded.
        /// </summary>
        async void SaveChanges(object sender, EventArgs e)
        {
            try
            {
                _viewModel.ApplyChanges();
                var episode = _viewModel.Episode;
                await Task.Run(() => EpisodeDatabaseProvider.Database.InsertEpisode(episode));
                EpisodeChanged?.Invoke(this, episode);
            }
            catch (Exception ex)
            {
                Log.Error("episode_details.save_failed", ex, "EDP02");
            }
        }

        /// <summary>
        /// Renders the episode as a PDF page and hands the file to the share sheet.
        /// </summary>
        private async Task ShareEpisodeAsync()
        {
            if (!await DependencyService.Get<IPermissionHelper>().CheckStoragePermissionAsync())
                return;

            ShowHideActivitiyIndicator(true);
            try
            {
                var episode = _viewModel.Episode;
                var pdfView = new EpisodePdfView(_viewModel);
                var width = App.DisplayScreenWidth > 0 ? App.DisplayScreenWidth : Width;
                // A RelativeLayout without a parent cannot measure itself against an open height,
                // so the report's one child, pinned at its top left, is measured.
                var height = pdfView.Children[0].Measure(width, double.PositiveInfinity).Request.Height;
                if (double.IsNaN(height) || height <= 0)
                    height = App.DisplayScreenHeight;

                // The helper names the file "NEOB" + this stamp, like the other exports.
                var date = TimestampParser.GetDateWithOffsetFromTimeStamp((uint) episode.TimeStamp, 0).ToLocalTime();
                var stamp = "_" + date.ToString(FileShareHelper.DateFormat) + "_" + date.ToString(FileShareHelper.TimeFormat) + "_" + (episode.NeoBeatSerialNo ?? "");
                var path = await DependencyService.Get<IViewToPdfHelper>().ConvertFormsToNativeAsync(pdfView, episode, stamp, (float) width, (float) height);

                ShowHideActivitiyIndicator(false);
                await Share.RequestAsync(new ShareMultipleFilesRequest
                {
                    Title = "Share episode(s)",
                    Files = new List<ShareFile> { new ShareFile(path) }
                });
            }
            catch (Exception ex)
            {
                Log.Error("Failed to share episode", ex, "EDP03");
            }
            finally
            {
                ShowHideActivitiyIndicator(false);
            }
        }

        public void ShowHideActivitiyIndicator(bool show)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ActivityIndicator.IsVisible = show;
            });
        }
    }
}
