/*
 * Builds a 28-unit-high time ruler for an episode. It uses a pannable, zoomable TimeSpanAxis
 * formatted as mm:ss, spanning the episode's length in seconds minus the timeout plus 2, paired
 * with a hidden fixed y axis. A transparent line series, with points every 10, 30 or 60 seconds
 * chosen from the zoomed span, is the model's only series. Touch events from the model are
 * re-raised with the X axis as the sender.
 */
using Zalrevel.NeoBeat.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using System;
using NeoBeat.AppResources;
using NeoBeat.Util;
using ExtensionMethods = OxyPlot.Xamarin.Forms.ExtensionMethods;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.TimeLine
{
    public class TimeLinePlot : Plot
    {
        public readonly PlotModel PlotModel;
		public readonly LinearAxis XAxis;

        public EventHandler<AxisChangedEventArgs> ScaleChanged = delegate { };
        public EventHandler<AxisChangedEventArgs> PanChanged = delegate { };
        static double LabelWidth = 120;
		/// <summary>
		/// The platform's Default named font size for a Label, used as the ledger label's font
		/// size.
		/// </summary>
		static readonly double BottomLedgerHeight = Device.GetNamedSize(NamedSize.Default, typeof(Label));

		public TimeLinePlot(int sessionEndMs, double zoomFactor, int timeout) : base(sessionEndMs, timeout)
        {
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.StartAndExpand;

            var label = GetLedgerLabel(Localization.ViewerTime);
            label.IsVisible = false;
            label.HorizontalTextAlignment = TextAlignment.Start;

            var lineSeries = new LineSeries { Color = OxyColors.Transparent };

            // The span in seconds times zoomFactor picks the point spacing: above 300 gives 60,
            // above 90 gives 30, and anything else gives 10. For example, sessionEndMs 600000 and
            // timeout 0 give 602 and a 60-second step.
            var axisDivisions = ((sessionEndMs / 1000 - timeout + 2) * zoomFactor);
            var stepSeconds = axisDivisions > 5 * 60 ? 60 : axisDivisions > 90 ? 30 : 10;
            // The points run from 0 up to, but not including, the base Plot's _sessionEndSeconds,
            // each at y 0.
            for (int i = 0; i < _sessionEndSeconds; i += stepSeconds)
            {
                lineSeries.Points.Add(new DataPoint(i, 0));
            }

            // Maximum and AbsoluteMaximum are equal, so panning and zooming cannot pass the end.
            // For example, sessionEndMs 125500 with timeout 30 gives 125 − 30 + 2 = 97 seconds,
            // with integer division dropping the 500 ms.
            XAxis = new TimeSpanAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = sessionEndMs / 1000 - timeout + 2,
                AbsoluteMaximum = sessionEndMs / 1000 - timeout + 2,
                AbsoluteMinimum = 0,
                TicklineColor = OxyColors.Blue,
                MinorTicklineColor = OxyColors.Black,
                AxislineColor = OxyColors.Transparent,
                TextColor = StyleGuideBase.NeoBeatBlue.ToOxyColor(),
                IsAxisVisible = true,
                IsPanEnabled = true,
                IsZoomEnabled = true,
                StringFormat = "mm:ss",
            };
            XAxis.AxisChanged += XAxis_AxisChanged;

            // Minimum and maximum are both 0, and pan and zoom are off, so gestures cannot move or
            // scale this axis.
            LinearAxis dataAxis = new LinearAxis
			{
				Position = AxisPosition.Left,
				Minimum = 0,
				Maximum = 0,
                TicklineColor = OxyColors.Transparent,
                AxislineColor = OxyColors.Transparent,
				IsAxisVisible = false,
				IsPanEnabled = false,
				IsZoomEnabled = false
			};

            var model = new PlotModel
            {
                Padding = new OxyThickness(Y_AXIS_LABEL_PADDING_LEFT, 0, Y_AXIS_LABEL_PADDING_RIGHT, 0),
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotAreaBorderColor = OxyColors.Transparent,
            };
            model.Axes.Add(XAxis);
            model.Axes.Add(dataAxis);

            PlotModel = model;

            PlotModel.TouchCompleted += (c, d) => { TouchCompleted?.Invoke(XAxis, null); };
            PlotModel.TouchStarted += (c, d) => { TouchStarted?.Invoke(XAxis, null); };

            var plotView = new PlotView
			{
				Margin = 0,
                Model = PlotModel,
				VerticalOptions = LayoutOptions.Fill,
				HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 28
			};
			plotView.Model.Series.Add(lineSeries);

            this.Content = plotView;
		}

        void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
        }

        /// <summary>
        /// Creates a centred label in the brand blue at the fixed LabelWidth of 120.
        /// </summary>
        private Label GetLedgerLabel(string text)
        {
            var label = new Label
            {
                Text = text,
                FontSize = BottomLedgerHeight,
                TextColor = StyleGuideBase.NeoBeatBlue,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            label.WidthRequest = LabelWidth;
            return label;
        }
    }
}
