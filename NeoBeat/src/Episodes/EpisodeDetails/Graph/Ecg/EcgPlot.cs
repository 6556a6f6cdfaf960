/*
 * Draws an ECG trace. Samples spaced at 250 or 500 per second become a blue line. A sample flagged
 * as QRS adds a pink marker instead, placed a fixed number of samples earlier on the voltage of
 * that earlier sample. The Y range is fixed, the model is shown in a fixed-height PlotView, and
 * touch and X-axis changes are re-raised as this plot's events.
 */
using System.Collections.Generic;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using ExtensionMethods = OxyPlot.Xamarin.Forms.ExtensionMethods;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Ecg
{
    public class EcgPlot : Plot
    {

        public static double PlotHeight = 316;
        public PlotModel PlotModel;
        public LinearAxis XAxis;

        public EcgPlot(int sessionEndMs, List<EcgData> ecgData, string ecgRate, int timeout) : base(sessionEndMs, timeout)
        {
            // Any rate string other than "250", null included, is treated as 500 samples per
            // second.
            var is250 = ecgRate == "250";

            var lineSeries = new LineSeries
            {
                StrokeThickness = 1,
                Decimator = Decimator.Decimate,
                Color = ExtensionMethods.ToOxyColor(StyleGuideBase.NeoBeatBlue)
            };

            var markerSeries = new ScatterSeries
            {
                MarkerFill = ExtensionMethods.ToOxyColor(StyleGuideBase.Pink),
                MarkerType = MarkerType.Circle,
                MarkerSize = 2,
            };

            var sampleIndex = 0;

            var samplesPerSecond = is250 ? 250f : 500f;

            // This gives 4 ms per sample at 250 Hz and 2 ms at 500 Hz.
            var msPerSample = 1000f / samplesPerSecond;

            foreach (EcgData item in ecgData)
            {
                // The sample's time in ms; sample 100 at 250 Hz sits at 400 ms.
                var sampleMs = msPerSample * sampleIndex;

                // A flagged sample is not added to the line, so the trace joins its neighbours
                // across it.
                if (item.QRS)
                {
                    var delayFactor = is250 ? EcgData.DELAY_FACTOR_ECG_250 : EcgData.DELAY_FACTOR_ECG_500;

                    // Converts the sample delay to ms; a delay of d samples at 250 Hz gives d * 4
                    // ms.
                    var delayMs = delayFactor * 1000f / samplesPerSecond;

                    // A beat flagged within the first delayFactor samples refers to a sample
                    // before the recording, so it gets no marker.
                    if (sampleIndex >= delayFactor)
                    {
                        // Reads back d samples in the list, so the marker sits on the voltage the
                        // beat refers to rather than the current one.
                        var oldEcg = ecgData[sampleIndex - delayFactor];
                        // The marker's X is sampleMs - delayMs, which is the earlier sample's
                        // time, in seconds like the line.
                        markerSeries.Points.Add(new ScatterPoint((sampleMs - delayMs) / 1000f, oldEcg.DifferentialMilliVolt));
                    }
                }
                else
                {
                    lineSeries.Points.Add(new DataPoint(sampleMs / 1000f, item.DifferentialMilliVolt));
                }

                sampleIndex++;
            }

            // The Y range is fixed and does not depend on the data, unlike AccEnergyPlot.
            var yAxis = CreateYAxis(8, -8, 4);

            XAxis = CreateXAxis();
            XAxis.AxisChanged += XAxis_AxisChanged;

            PlotModel = new PlotModel
            {
                Padding = new OxyThickness(Y_AXIS_LABEL_PADDING_LEFT, 10, Y_AXIS_LABEL_PADDING_RIGHT, 10),
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0),
                PlotAreaBorderColor = OxyColors.Transparent,
                AxisTierDistance = 0
            };

            PlotModel.Axes.Add(yAxis);
            PlotModel.Axes.Add(XAxis);

            PlotModel.TouchCompleted += (c, d) =>
            {
                TouchCompleted?.Invoke(XAxis, null);
            };

            PlotModel.TouchStarted += (c, d) =>
            {
                TouchStarted?.Invoke(XAxis, null);
            };

            PlotModel.Series.Add(lineSeries);
            // The markers are added after the line, so they draw on top of it.
            PlotModel.Series.Add(markerSeries);

            var plotView = new PlotView
            {
                Model = PlotModel,
                Margin = 0,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = PlotHeight
            };

            Content = plotView;
        }

        /// <summary>
        /// Forwards X-axis changes with the axis as sender and the original arguments.
        /// </summary>
        private void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }
    }
}
