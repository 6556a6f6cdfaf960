/*
 * Draws an episode's three accelerometer axes as three line series against time in seconds. It
 * uses a fixed symmetric Y axis and an X axis created by the shared Plot base. Changes to that X
 * axis, and touch start and end on the model, are re-raised as this plot's own events. The model
 * is wrapped in a fixed-height PlotView that becomes the view's content.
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

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Acceleration
{
    public class AccelerationPlot : Plot
    {
        /// <summary>
        /// Static and shared by every instance; the acceleration chart also reads it to size its
        /// corner image.
        /// </summary>
        public static double PlotHeight = 174;
        /// <summary>
        /// Public so the chart can reset and redraw the model, and can pass XAxis to the base
        /// SetScale.
        /// </summary>
        public PlotModel PlotModel;
        public LinearAxis XAxis;

        /// <summary>
        /// The same samples as the energy chart, plotted on the same 50 per second timeline so both
        /// charts share X values.
        /// </summary>
        public AccelerationPlot(int sessionEndMs, List<AccelerationDataParametrized> accelerationData,
            bool measureLabels, int inactivity) : base(sessionEndMs, inactivity)
        {
            // Decimate thins dense points per pixel column when drawing, so long recordings stay
            // fast while Points keeps every sample.
            var accelerationLineX = new LineSeries
            {
                StrokeThickness = 2,
                MarkerStrokeThickness = 2,
                Decimator = Decimator.Decimate,
                Color = ExtensionMethods.ToOxyColor(StyleGuideBase.DarkerGreen)
            };

            // The Y and Z series differ from X only in color.
            var accelerationLineY = new LineSeries
            {
                StrokeThickness = 2,
                MarkerStrokeThickness = 2,
                Decimator = Decimator.Decimate,
                Color = ExtensionMethods.ToOxyColor(StyleGuideBase.DarkerBlue)
            };

            var accelerationLineZ = new LineSeries
            {
                StrokeThickness = 2,
                MarkerStrokeThickness = 2,
                Decimator = Decimator.Decimate,
                Color = ExtensionMethods.ToOxyColor(StyleGuideBase.DarkBrownGray)
            };

            // A sample's time comes only from its position in the list, not from any value in the
            // sample.
            var sampleIndex = 0;
            var samplesPerSecond = 50;
            // 1000 / 50 is integer division, giving exactly 20 ms per sample.
            float msPerSample = 1000 / samplesPerSecond;

            foreach (var item in accelerationData)
            {
                // X in seconds; sample 25 is at 25 * 20 / 1000 = 0.5 s.
                var seconds = msPerSample * sampleIndex / 1000;

                // The three axes share one X value per sample so their lines stay aligned.
                accelerationLineX.Points.Add(new DataPoint(seconds, item.accelerationX));
                accelerationLineY.Points.Add(new DataPoint(seconds, item.accelerationY));
                accelerationLineZ.Points.Add(new DataPoint(seconds, item.accelerationZ));

                sampleIndex++;
            }

            // Fixed range of ±2100 so ±2000 ticks sit inside the plot area.
            var yAxis = CreateYAxis(2100, -2100, 2000);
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

            // The series name no axes, so OxyPlot binds them to the first vertical and first
            // horizontal axis in the model.
            PlotModel.Axes.Add(yAxis);
            PlotModel.Axes.Add(XAxis);

            PlotModel.TouchCompleted += (c, d) =>
            {
                // The X axis is the sender so listeners can copy this chart's visible range.
                TouchCompleted?.Invoke(XAxis, null);
            };

            // Both touch events report XAxis with null arguments rather than the model's touch
            // data.
            PlotModel.TouchStarted += (c, d) =>
            {
                TouchStarted?.Invoke(XAxis, null);
            };

            // Series are drawn in the order added, so Z is drawn over X and Y.
            PlotModel.Series.Add(accelerationLineX);
            PlotModel.Series.Add(accelerationLineY);
            PlotModel.Series.Add(accelerationLineZ);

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
        /// Forwards the axis as sender, together with the original arguments.
        /// </summary>
        private void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }
    }
}
