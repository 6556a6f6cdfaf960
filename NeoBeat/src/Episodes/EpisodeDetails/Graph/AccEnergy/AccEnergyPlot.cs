/*
 * Draws acceleration energy as one line over time. Each sample becomes a point spaced at a fixed
 * 50 samples per second, and the Y range is chosen from the peak value. The finished PlotModel is
 * shown in a fixed-height PlotView, and touch and X-axis changes are re-raised as this plot's own
 * events.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files.EventData;
using Zalrevel.NeoBeat.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using ExtensionMethods = OxyPlot.Xamarin.Forms.ExtensionMethods;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.AccEnergy
{
    public class AccEnergyPlot : Plot
    {
        public static double PlotHeight = 174;
        public PlotModel PlotModel;
        public LinearAxis XAxis;
        private bool _ecgRateIs250;

        public AccEnergyPlot(int sessionEndMs, List<AccelerationDataParametrized> accelerationData,
            string ecgRate, int timeout, bool measureLabels = false) : base(sessionEndMs, timeout)
        {
            _ecgRateIs250 = ecgRate == "250";

            var accEnergyline = new LineSeries
            {
                StrokeThickness = 2,
                Decimator = Decimator.Decimate,
                Color = ExtensionMethods.ToOxyColor(StyleGuideBase.NeoBeatBlue)
            };

            var sampleIndex = 0;
            var samplesPerSecond = 50;
            // 1000 / 50 is integer division and gives exactly 20 ms per sample.
            float msPerSample = 1000 / samplesPerSecond;

            foreach (var item in accelerationData)
            {
                // Sample 75 lands at 20 * 75 / 1000 = 1.5 s.
                var seconds = msPerSample * sampleIndex / 1000;
                accEnergyline.Points.Add(new DataPoint(seconds, item.accelerationEnergy));
                sampleIndex++;
            }

            // Max throws on an empty list; AccEnergyChart builds this plot only when samples
            // exist.
            var accEnergyMax = accelerationData.Max(x => x.accelerationEnergy);
            
            // A peak of 450 selects 600, while a peak of exactly 400 keeps 400.
            var yAxis = CreateYAxis(accEnergyMax > 400 ? 600 : 400, 0, 200);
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
                // Listeners receive the X axis as sender and null event arguments, not OxyPlot's
                // touch arguments.
                TouchCompleted?.Invoke(XAxis, null);
            };

            PlotModel.TouchStarted += (c, d) =>
            {
                TouchStarted?.Invoke(XAxis, null);
            };

            PlotModel.Series.Add(accEnergyline);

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

        private void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            // Forwards X-axis changes with the axis as sender and the original arguments.
            AxisChanged?.Invoke(sender, e);
        }
    }
}
