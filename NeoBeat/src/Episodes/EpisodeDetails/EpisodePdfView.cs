/*
 * Builds a fixed, read-only layout of one episode from an EpisodeDetailsViewModel. The layout
 * stacks a header (date, duration, device alias, case id and a clinical-session checkbox), then
 * eight chart sections, then a two-column grid of device settings. The constructor stores the view
 * model and a text-measuring service in fields, calls the three Create methods, and stacks their
 * results in one parent placed inside this RelativeLayout. Every value is read from the view model
 * once, with no bindings, so later view model changes are not shown. Nearly every label gets
 * height and width requests from the measuring service, so it must be resolved before any Create
 * method runs.
 */
using System.Collections.Generic;
using Zalrevel.NeoBeat.Forms;
using NeoBeat.AppResources;
using NeoBeat.DependencyServices;
using NeoBeat.Episodes.EpisodeDetails.Graph.HeartRate;
using NeoBeat.Episodes.EpisodeDetails.Graph.TimeLine;
using NeoBeat.Episodes.EpisodeDetails.Styles;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails
{
    /// <summary>
    /// A RelativeLayout whose single child is the stacked content; all content is built once in the
    /// constructor and never rebuilt.
    /// </summary>
    public class EpisodePdfView : RelativeLayout
    {
        /// <summary>
        /// Source of every displayed text and of the Episode handed to each chart; it is read only
        /// while the view is being built.
        /// </summary>
        private EpisodeDetailsViewModel _viewModel;
        /// <summary>
        /// Measures a string at a font size and gives the height and width requests used
        /// throughout; it receives only the text and size, not the font family, so icon glyphs are
        /// measured like plain text at that size.
        /// </summary>
        private ITextWidthCalculator _calc;
        /// <summary>
        /// Fixed order: the clinical text sits at index 0 and the training text at index 1, which
        /// the session-type mapping at the end of the class relies on. The strings come from
        /// Localization when each instance is created.
        /// </summary>
        private List<string> _sessionTypes = new List<string> { Localization.EpisodeTypeClinical, Localization.EpisodeTypeTraining };

        /// <summary>
        /// Nothing here checks the view model for null; a null one fails in the first Create call,
        /// when a property is read from it.
        /// </summary>
        public EpisodePdfView(EpisodeDetailsViewModel viewModel)
        {
            _viewModel = viewModel;
            // Must be assigned before the Create calls below, because each of them measures text
            // through this service while it builds its labels.
            _calc = DependencyService.Get<ITextWidthCalculator>();

            // Creation order differs from display order; only the order of the Children list in
            // parentLayout decides how the sections stack from top to bottom.
            StackLayout charts = CreateCharts();
            StackLayout topLayout = CreateTopLayout();
            StackLayout mainLayout = CreateDetailsLayout();

            // Stacks header, charts and device details vertically on the page background colour;
            // the white backgrounds set on each section in the Create methods sit on top of it.
            StackLayout parentLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.ContentPageBackground,
                Children =
                {
                    topLayout,
                    charts,
                    mainLayout
                }
            };

            // Adds the stack with x and y taken from the parent's X and Y. No width or height
            // constraint is passed, so the stack's size comes from its own measurement and not
            // from this layout.
            Children.Add(parentLayout, Constraint.RelativeToParent((parent) => { return parent.X; }), Constraint.RelativeToParent((parent) => { return parent.Y; }));

        }

        /// <summary>
        /// Builds the white header: three icon-plus-text rows for timestamp, duration and alias
        /// with serial number, then one row with the case id caption, an entry holding the episode
        /// id and the clinical-session checkbox. The icon rows use the medium font size and the
        /// case id row the small one.
        /// </summary>
        private StackLayout CreateTopLayout()
        {
            // Icon glyph drawn with the icon font; its size requests come from measuring the glyph
            // string at the medium size, the same size used for the text label beside it.
            Label calendarIconLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = EpisodeDetailsPageStyle.IconMarginRight,
                TextColor = EpisodeDetailsPageStyle.LightGrayText,
                FontSize = EpisodeDetailsPageStyle.MediumFontSize,
                Text = Icon.Calendar.Symbol.ToString(),
                FontFamily = Icon.Calendar.FontName,
                HeightRequest = _calc.CalculateHeight(Icon.Calendar.Symbol.ToString(), (float) EpisodeDetailsPageStyle.MediumFontSize),
                WidthRequest = _calc.CalculateWidth(Icon.Calendar.Symbol.ToString(), (float) EpisodeDetailsPageStyle.MediumFontSize),
            };

            // Shows the view model's ready-made timestamp string; the label is sized to that exact
            // text, so a longer string makes the label wider.
            Label dateLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.MediumFontSize,
                Text = _viewModel.TimeStampDisplayable,
                HeightRequest = _calc.CalculateHeight(_viewModel.TimeStampDisplayable, (float) EpisodeDetailsPageStyle.MediumFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.TimeStampDisplayable, (float) EpisodeDetailsPageStyle.MediumFontSize),
            };

            // Horizontal row with the icon first and the text second; the duration and alias rows
            // below follow the same pattern.
            StackLayout dateLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    calendarIconLabel,
                    dateLabel
                }
            };

            // Same setup as the calendar icon, with the stopwatch glyph and its font.
            Label timerIconLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = EpisodeDetailsPageStyle.IconMarginRight,
                TextColor = EpisodeDetailsPageStyle.LightGrayText,
                FontSize = EpisodeDetailsPageStyle.MediumFontSize,
                Text = Icon.StopWatch.Symbol.ToString(),
                FontFamily = Icon.StopWatch.FontName,
                HeightRequest = _calc.CalculateHeight(Icon.StopWatch.Symbol.ToString(), (float) EpisodeDetailsPageStyle.MediumFontSize),
                WidthRequest = _calc.CalculateWidth(Icon.StopWatch.Symbol.ToString(), (float) EpisodeDetailsPageStyle.MediumFontSize),
            };

            // The duration already arrives as a string from the view model; nothing is computed or
            // formatted here.
            Label durationLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.MediumFontSize,
                Text = _viewModel.Duration,
                HeightRequest = _calc.CalculateHeight(_viewModel.Duration, (float) EpisodeDetailsPageStyle.MediumFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.Duration, (float) EpisodeDetailsPageStyle.MediumFontSize),
            };

            StackLayout durationLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    timerIconLabel,
                    durationLabel
                }
            };

            // Icon for the device row, set up the same way as the other two icons.
            Label neoBeatBoardIconLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = EpisodeDetailsPageStyle.IconMarginRight,
                TextColor = EpisodeDetailsPageStyle.LightGrayText,
                FontSize = EpisodeDetailsPageStyle.MediumFontSize,
                Text = Icon.NeoBeatIconWithHeart.Symbol.ToString(),
                FontFamily = Icon.NeoBeatIconWithHeart.FontName,
                HeightRequest = _calc.CalculateHeight(Icon.NeoBeatIconWithHeart.Symbol.ToString(), (float) EpisodeDetailsPageStyle.MediumFontSize),
                WidthRequest = _calc.CalculateWidth(Icon.NeoBeatIconWithHeart.Symbol.ToString(), (float) EpisodeDetailsPageStyle.MediumFontSize),
            };

            // Alias and serial number come as one combined string from the view model and are
            // measured together.
            Label aliasNameLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.MediumFontSize,
                Text = _viewModel.AliasAndSerialNumber,
                HeightRequest = _calc.CalculateHeight(_viewModel.AliasAndSerialNumber, (float) EpisodeDetailsPageStyle.MediumFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.AliasAndSerialNumber, (float) EpisodeDetailsPageStyle.MediumFontSize),
            };

            StackLayout aliasLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    neoBeatBoardIconLabel,
                    aliasNameLabel
                }
            };

            // Case id caption in the small font; its measured height also sets the height of the
            // entry next to it.
            Label idLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                Text = Localization.CaseId,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                HeightRequest = _calc.CalculateHeight(Localization.CaseId, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.CaseId, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            // Holds the episode id. The width is a fixed style value, while the height reuses the
            // case id caption's measured height, so caption and box share one line height. The
            // text is copied once, and edits are not written back to the view model here.
            Entry idEntry = new Entry()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Text = _viewModel.EpisodeId,
                WidthRequest = EpisodeDetailsPageStyle.EpisodeIdInputBoxWidth,
                HeightRequest = _calc.CalculateHeight(Localization.CaseId, (float) EpisodeDetailsPageStyle.SmallFontSize),
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.SmallFontSize
            };

            // Caption for the checkbox; the right margin from the style keeps the text apart from
            // the box.
            Label episodIsClinicalSessionLabel = new Label()
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                Text = Localization.EpisodIsClinicalSession,
                Margin = EpisodeDetailsPageStyle.EpisodeTypeLabelMarginRight,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                HeightRequest = _calc.CalculateHeight(Localization.EpisodIsClinicalSession, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.EpisodIsClinicalSession, (float) EpisodeDetailsPageStyle.SmallFontSize)
            };

            // Fixed 24 by 24 size instead of a measured one. IsChecked is copied from
            // IsClinicalUse once; no binding or handler is attached, so toggling the box changes
            // nothing in the view model.
            CheckBox isClinicalUseCheckBox = new CheckBox()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                HeightRequest = 24,
                WidthRequest = 24,
                Color = EpisodeDetailsPageStyle.NeoBeatBlue,
                IsChecked = _viewModel.IsClinicalUse
            };

            // EndAndExpand pushes the caption and checkbox to the right end of the row, after the
            // case id controls.
            StackLayout isClinicalSessionLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    episodIsClinicalSessionLabel,
                    isClinicalUseCheckBox
                }
            };

            // Row order is caption, id entry, then the right-aligned clinical-session group.
            StackLayout detailsLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    idLabel,
                    idEntry,
                    isClinicalSessionLayout
                }
            };

            // Stacks the four rows vertically on white with the details padding; the constructor
            // places this section first in its parent stack.
            StackLayout topLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.DetailsSectionPadding,
                Children =
                {
                    dateLayout,
                    durationLayout,
                    aliasLayout,
                    detailsLayout
                }
            };

            return topLayout;
        }

        /// <summary>
        /// Builds eight chart sections in a fixed vertical order: timeline axis, heart rate,
        /// activity, orientation, ECG, signal quality, acceleration energy and acceleration. Every
        /// chart is built from the same Episode, and each is wrapped in its own white, padded
        /// stack.
        /// </summary>
        private StackLayout CreateCharts()
        {
            // The timeline axis is nested one level deeper than the other charts: first in this
            // vertical stack, then in the padded white section below.
            StackLayout timeLineAxisView = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    new TimeLineAxisView(_viewModel.Episode, true)
                }
            };

            StackLayout timeLineStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    timeLineAxisView
                }
            };

            // Same wrapper as the timeline section: a white background and the chart padding
            // around a single chart.
            StackLayout heartRateChartStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.HeartRate.HeartRateChart(_viewModel.Episode, true)
                }
            };

            StackLayout activityChartStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.Motion.ActivityChart(_viewModel.Episode, true)
                }
            };

            StackLayout orientationChartStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.Orientation.OrientationChart(_viewModel.Episode, true)
                }
            };

            // Unlike the other charts, EcgChart is built with the episode alone, without the
            // second true argument.
            StackLayout ecgChartStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.Ecg.EcgChart(_viewModel.Episode)
                }
            };

            StackLayout signalQualityChart = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.SignalQuality.SignalQualityChart(_viewModel.Episode, true)
                }
            };

            StackLayout accEnergyChart = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.AccEnergy.AccEnergyChart(_viewModel.Episode, true)
                }
            };

            StackLayout accelerationChart = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    new Graph.Acceleration.AccelerationChart(_viewModel.Episode, true)
                }
            };

            // The order of this list is the order the charts appear on screen; reordering it only
            // moves sections.
            StackLayout parentLayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    timeLineStackLayout,
                    heartRateChartStackLayout,
                    activityChartStackLayout,
                    orientationChartStackLayout,
                    ecgChartStackLayout,
                    signalQualityChart,
                    accEnergyChart,
                    accelerationChart
                }
            };

            return parentLayout;
        }

        /// <summary>
        /// Builds the device details section: a bold heading above a grid. The grid's left column
        /// holds captions and its right column the matching view model values, one pair per row for
        /// firmware version, device id, battery voltage, live streaming, ECG rate and inactivity
        /// timeout.
        /// </summary>
        private StackLayout CreateDetailsLayout()
        {
            // Bold heading, measured at the same medium-small size it is drawn with.
            Label deviceDetailsLabel = new Label()
            {
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                FontSize = EpisodeDetailsPageStyle.MediumSmallFontSize,
                FontAttributes = FontAttributes.Bold,
                Text = Localization.EpisodeDetails,
                HeightRequest = _calc.CalculateHeight(Localization.EpisodeDetails, (float) EpisodeDetailsPageStyle.MediumSmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.EpisodeDetails, (float) EpisodeDetailsPageStyle.MediumSmallFontSize)
            };

            // Only the horizontal info padding is set on the grid; the surrounding stack adds the
            // chart section padding around it.
            var grid = new Grid()
            {
                Padding = EpisodeDetailsPageStyle.EpisodeInfoSectionHorizontalPadding
            };

            // Two Auto columns: each column is as wide as its widest label. Because every label
            // requests its measured text width, the longest caption decides where the value column
            // starts.
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });

            Label firmwareLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = Localization.FirmwareVersion,
                HeightRequest = _calc.CalculateHeight(Localization.FirmwareVersion, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.FirmwareVersion, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            // Grid.Children.Add takes the column first, then the row. Captions go to column 0 in
            // rows 0 to 5 and values to column 1 in the same rows, so a caption and its value must
            // share a row index to line up.
            grid.Children.Add(firmwareLabel, 0, 0);

            Label deviceIdLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = Localization.DeviceId,
                HeightRequest = _calc.CalculateHeight(Localization.DeviceId, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.DeviceId, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            grid.Children.Add(deviceIdLabel, 0, 1);

            Label batteryVoltageLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = Localization.BatteryVoltage,
                HeightRequest = _calc.CalculateHeight(Localization.BatteryVoltage, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.BatteryVoltage, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            grid.Children.Add(batteryVoltageLabel, 0, 2);

            Label liveStreamingLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = Localization.LiveStreamingPrompt,
                HeightRequest = _calc.CalculateHeight(Localization.LiveStreamingPrompt, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.LiveStreamingPrompt, (float) EpisodeDetailsPageStyle.SmallFontSize)
            };

            grid.Children.Add(liveStreamingLabel, 0, 3);

            Label ecgRateLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = Localization.ECGRate,
                HeightRequest = _calc.CalculateHeight(Localization.ECGRate, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.ECGRate, (float) EpisodeDetailsPageStyle.SmallFontSize)
            };

            grid.Children.Add(ecgRateLabel, 0, 4);

            // Caption for the inactivity timeout, paired with the Timeout value in row 5.
            Label timeoutInactivitylabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = Localization.TimeoutInactivity,
                HeightRequest = _calc.CalculateHeight(Localization.TimeoutInactivity, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(Localization.TimeoutInactivity, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            grid.Children.Add(timeoutInactivitylabel, 0, 5);

            // The value column starts here, with the firmware version placed opposite its caption
            // in row 0.
            Label firmwareVersionStatusLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = _viewModel.FirmwareVersion,
                HeightRequest = _calc.CalculateHeight(_viewModel.FirmwareVersion, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.FirmwareVersion, (float) EpisodeDetailsPageStyle.SmallFontSize)
            };

            grid.Children.Add(firmwareVersionStatusLabel, 1, 0);

            Label deviceIdStatusLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = _viewModel.DeviceId,
                HeightRequest = _calc.CalculateHeight(_viewModel.DeviceId, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.DeviceId, (float) EpisodeDetailsPageStyle.SmallFontSize)
            };

            grid.Children.Add(deviceIdStatusLabel, 1, 1);

            Label batteryVoltageStatusLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = _viewModel.BatteryVoltage,
                HeightRequest = _calc.CalculateHeight(_viewModel.BatteryVoltage, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.BatteryVoltage, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            grid.Children.Add(batteryVoltageStatusLabel, 1, 2);

            Label bleComStatusLabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = _viewModel.BleComStatus,
                HeightRequest = _calc.CalculateHeight(_viewModel.BleComStatus, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.BleComStatus, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            // The live streaming caption in row 3 is paired with BleComStatus, so that value
            // appears beside it.
            grid.Children.Add(bleComStatusLabel, 1, 3);

            Label ecgRateLabelStatus = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = _viewModel.EcgRate,
                HeightRequest = _calc.CalculateHeight(_viewModel.EcgRate, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.EcgRate, (float) EpisodeDetailsPageStyle.SmallFontSize),
            };

            grid.Children.Add(ecgRateLabelStatus, 1, 4);

            Label timeoutStatuslabel = new Label()
            {
                FontSize = EpisodeDetailsPageStyle.SmallFontSize,
                TextColor = EpisodeDetailsPageStyle.DarkGreyText,
                Text = _viewModel.Timeout,
                HeightRequest = _calc.CalculateHeight(_viewModel.Timeout, (float) EpisodeDetailsPageStyle.SmallFontSize),
                WidthRequest = _calc.CalculateWidth(_viewModel.Timeout, (float) EpisodeDetailsPageStyle.SmallFontSize)
            };
            
            grid.Children.Add(timeoutStatuslabel, 1, 5);

            // Third section of the page: the bold heading sits above the grid, both on white with
            // the chart padding.
            StackLayout detailsLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = EpisodeDetailsPageStyle.WhiteColor,
                Padding = EpisodeDetailsPageStyle.ChartSectionPadding,
                Children =
                {
                    deviceDetailsLabel,
                    grid
                }
            };

            return detailsLayout;
        }

        /// <summary>
        /// Maps a stored session type number to a position in _sessionTypes: 0 gives the index of
        /// the clinical text, 1 gives the index of the training text, and any other number gives 0.
        /// With the list as built, 0 maps to 0 and 1 maps to 1, while 7 or -1 also map to 0, the
        /// clinical entry.
        /// </summary>
        private int GetSessionTypeSelectedIndexFromStoredValue(int sessionType)
        {
            if (sessionType == 0)
            {
                // IndexOf compares string values, so if the clinical and training texts were
                // equal, both stored values would map to index 0.
                return _sessionTypes.IndexOf(Localization.EpisodeTypeClinical);
            }
            else if (sessionType == 1)
            {
                return _sessionTypes.IndexOf(Localization.EpisodeTypeTraining);
            }

            // Fallback for any other number; it equals the clinical entry's index, so unknown
            // values are treated like a clinical session.
            return 0;
        }
    }
}
