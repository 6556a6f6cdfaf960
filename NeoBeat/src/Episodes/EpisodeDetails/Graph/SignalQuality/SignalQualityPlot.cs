/*
 * Builds the signal-quality graph for one episode as a stair-step line over time in seconds. ECG
 * samples are spaced according to the sample rate, 250 or 500 per second, and reduced to the
 * points where the quality value changes, so each step holds a quality until the next change. The
 * plot view shares one grid cell with a SignalQualityLabelAndGridLines overlay of the same height,
 * which supplies the category labels and grid lines, while the model's own y axis is hidden.
 * X-axis changes and touch events are re-raised through the base Plot's events.
 */
using System;
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using ExtensionMethods = OxyPlot.Xamarin.Forms.ExtensionMethods;
using Zalrevel.NeoBeat;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.SignalQuality
{
    public class SignalQualityPlot : Plot
    {
        public PlotModel PlotModel;
        public LinearAxis XAxis;

        /// <summary>
        /// This public static height is shared by the plot view and the overlay, so their bands
        /// line up.
        /// </summary>
        public static double PlotHeight = 174;

        bool _ecgRateIs250;

        public SignalQualityPlot(int sessionEndMs, List<EcgData> ecgData, string ecgRate, int timeout, bool measureLabels = false) : base(sessionEndMs, timeout)
        {
            // This is an exact string match: any other value, null included, selects the 500 per
            // second step.
            _ecgRateIs250 = ecgRate == "250";

            var lineSeries = new StairStepSeries
            {
                MarkerStroke = StyleGuideBase.DarkestBlue.ToOxyColor(),
                StrokeThickness = 2,
                Decimator = Decimator.Decimate,
                Color = StyleGuideBase.NeoBeatBlue.ToOxyColor(),
            };

            var categoryAxis = CreateYAxis(2.5, -2.5, 1);
            categoryAxis.IsAxisVisible = false;
            categoryAxis.TickStyle = TickStyle.None;
            categoryAxis.TextColor = Xamarin.Forms.Color.Transparent.ToOxyColor();
            categoryAxis.MajorStep = double.NaN;
			XAxis = CreateXAxis();
			XAxis.AxisChanged += XAxis_AxisChanged;

            var model = new PlotModel
            {
                Padding = new OxyThickness(Y_AXIS_LABEL_PADDING_LEFT, 0, Y_AXIS_LABEL_PADDING_RIGHT, 0),
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotAreaBorderColor = OxyColors.Transparent,
                PlotMargins = new OxyThickness(0),
                AxisTierDistance = 0,
            };
            model.Axes.Add(categoryAxis);
            model.Axes.Add(XAxis);

            PlotModel = model;

            // Touch events are re-raised with the X axis as the sender and null event arguments.
            PlotModel.TouchCompleted += (c, d) => { TouchCompleted?.Invoke(XAxis, null); };
            PlotModel.TouchStarted += (c, d) => { TouchStarted?.Invoke(XAxis, null); };

            var plotView = new PlotView
            {
                Margin = 0,
                Model = PlotModel,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = PlotHeight,
            };

            var idx = 0;
            // Milliseconds per sample: 4 at 250 Hz and 2 otherwise. The timestamps are divided by
            // 1000 into seconds when plotted.
            var timeStep = _ecgRateIs250 ? 1000f / 250 : 1000f / 500;
            bool firstPointAdded = false;
            for (int i = 0; i < ecgData.Count; i++)
            {
                EcgData ed = ecgData[i];
                var timestamp = timeStep * idx;
                idx++;

                // Sample 0 is never plotted. Sample 1 always is, and later samples are plotted
                // only when their quality differs from the previous sample's. At 250 Hz, qualities
                // 3,3,3,1,1 give the points (0.004, 3) and (0.012, 1), and no point closes the
                // last run.
                if (i > 0)
                {
                    if (!firstPointAdded || ed.SigQual != ecgData[i - 1].SigQual)
                    {
                        lineSeries.Points.Add(new DataPoint(timestamp / 1000, ed.SigQual));
                        firstPointAdded = true;
                    }
                }
            }

            plotView.Model.Series.Add(lineSeries);

            var datagrid = new Grid();
            datagrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            datagrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            datagrid.Children.Add(new SignalQualityLabelAndGridLines(PlotHeight, sessionEndMs / 1000, 6, measureLabels)); // we have 5 signal quality categories, but need 6 grid lines to cover them
            // The plot view is added after the overlay in the same cell, so it is drawn above the
            // lines and labels.
            datagrid.Children.Add(plotView, 0, 0);
            Content = datagrid;
        }

		private void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
		{
            AxisChanged?.Invoke(sender, e);
		}

        OxyColor GetCategoryColor(Int16 signalQuality)
        {
            switch (signalQuality)
            {
                case 1:
                    return StyleGuideBase.LightGrayText.ToOxyColor();
                case 2:
                    return StyleGuideBase.NeoBeatDarkerBlue.ToOxyColor();
            }

            return StyleGuideBase.DarkGreyText.ToOxyColor();
        }

        void SetupSeries(LineSeries lineSeries, int signalQuality)
        {
            lineSeries.Color = signalQuality == 2 ? StyleGuideBase.NeoBeatBlue.ToOxyColor() : StyleGuideBase.LightGrayText.ToOxyColor();
            lineSeries.StrokeThickness = 6;
            lineSeries.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
        }
    }
}
