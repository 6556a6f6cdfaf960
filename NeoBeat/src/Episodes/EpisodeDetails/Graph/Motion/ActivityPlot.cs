/*
 * Draws each sample's AccelerateEnergy against its timestamp as one filled, spline-smoothed area
 * series. The y-axis top is chosen from the largest energy value. Touch events and x-axis changes
 * are re-raised through the base Plot's events with the x-axis as sender, and the PlotView holding
 * the model becomes Content.
 */
using System.Collections.Generic;
using System.Linq;
using NeoBeat.Episodes.EpisodeDetails.Graph;
using Newtonsoft.Json.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Motion
{
    public class ActivityPlot : Graph.Plot
    {
        public static double PlotHeight = 174;
        public PlotModel PlotModel;

        public LinearAxis XAxis;

        public ActivityPlot(int sessionEndMs, List<Zalrevel.NeoBeat.HeartRateParametrized> heartRates, int timeout, bool measureLabels)
            : base(sessionEndMs, timeout)
        {
            AreaSeries activitySeries = new AreaSeries { StrokeThickness = 2, Color = StyleGuideBase.DarkerBlue.ToOxyColor(), InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline };

            foreach (var heartRate in heartRates)
            {
                activitySeries.Points.Add(new DataPoint(heartRate.TimeStamp, heartRate.AccelerateEnergy));
            }

            // Max throws InvalidOperationException on an empty list, so heartRates must contain at
            // least one sample.
            ushort maxAcceleration = heartRates.Max(x => x.AccelerateEnergy);

            // A maximum of 450 exceeds 400 and gives a top of 600. A maximum of exactly 400 keeps
            // the top at 400.
            var yAxis = CreateYAxis(maxAcceleration > 400 ? 600 : 400, 0, 200);
            XAxis = CreateXAxis();
            XAxis.AxisChanged += XAxis_AxisChanged;

            PlotModel = new PlotModel
            {
                Padding = new OxyThickness(Graph.Plot.Y_AXIS_LABEL_PADDING_LEFT,10, Graph.Plot.Y_AXIS_LABEL_PADDING_RIGHT, 10),
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0),
                PlotAreaBorderColor = OxyColors.Transparent,
                AxisTierDistance = 0,
            };

            PlotModel.TouchCompleted += (c, d) =>
            {
                // The x-axis is passed as sender, with null event arguments, matching the other
                // plots.
                TouchCompleted?.Invoke(XAxis, null);
            };

            PlotModel.TouchStarted += (c, d) =>
            {
                TouchStarted?.Invoke(XAxis, null);
            };

            PlotModel.Axes.Add(yAxis);
            PlotModel.Axes.Add(XAxis);
            PlotModel.Series.Add(activitySeries);

            var content = new PlotView
            {
                Model = PlotModel,
                Margin = 0,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = PlotHeight,
            };

            Content = content;
        }

        void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }
    }
}
