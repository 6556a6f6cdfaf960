/*
 * Draws the accelerometer's X, Y and Z components over time as three filled, spline-smoothed area
 * series on a fixed y range of -1.1 to 1.1. The constructor first copies each sample's components,
 * divided by 1000, into one dictionary per axis keyed by timestamp, then builds a series from each
 * dictionary. Touch events and x-axis changes are re-raised through the base Plot's events with
 * the x-axis as sender.
 */
using System.Collections.Generic;
using System.Linq;
using NeoBeat.Episodes.EpisodeDetails.Graph;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Orientation
{
    public class OrientationPlot : Graph.Plot
    {
        public static double PlotHeight = 174;

        public LinearAxis XAxis;
        public PlotView Plot;
        public PlotModel PlotModel;

        /// <summary>
        /// These are filled once by PopulateOrientationDictionaries. Each is keyed by sample
        /// timestamp, so timestamps must be unique.
        /// </summary>
        Dictionary<ushort, double> xAccelerations = new Dictionary<ushort, double>();
        Dictionary<ushort, double> yAccelerations = new Dictionary<ushort, double>();
        Dictionary<ushort, double> zAccelerations = new Dictionary<ushort, double>();

        public OrientationPlot(int sessionEndMs, List<Zalrevel.NeoBeat.HeartRateParametrized> heartRates, int timeout, bool measureLabels = false)
            : base(sessionEndMs, timeout)
        {
            // Color2 is transparent, so the lower edge given by Points2 is not stroked.
            AreaSeries xPlot = new AreaSeries { StrokeThickness = 2, InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline, Color = StyleGuideBase.DarkerGreen.ToOxyColor(), Color2 = Color.Transparent.ToOxyColor() };
            AreaSeries yPlot = new AreaSeries { StrokeThickness = 2, InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline, Color = StyleGuideBase.DarkerBlue.ToOxyColor(), Color2 = Color.Transparent.ToOxyColor() };
            AreaSeries zPlot = new AreaSeries { StrokeThickness = 2, InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline, Color = StyleGuideBase.DarkBrownGray.ToOxyColor(), Color2 = Color.Transparent.ToOxyColor() };

            PopulateOrientationDictionaries(heartRates);

            foreach (var acceleration in xAccelerations)
            {
                xPlot.Points.Add(new DataPoint(acceleration.Key, acceleration.Value));
                // Points2 is the lower edge of the area, placed on a baseline of 0 (and 1.0 for
                // the z series) at the same x values as Points.
                xPlot.Points2.Add(new DataPoint(acceleration.Key, 0.0));
            }
            // Values.Max throws InvalidOperationException on an empty dictionary, so at least one
            // sample is required.
            var max = yAccelerations.Values.Max();
            foreach (var acceleration in yAccelerations)
            {
                yPlot.Points.Add(new DataPoint(acceleration.Key, acceleration.Value));
                yPlot.Points2.Add(new DataPoint(acceleration.Key, 0.0));
            }
            max = zAccelerations.Values.Max();
            foreach (var acceleration in zAccelerations)
            {
                zPlot.Points.Add(new DataPoint(acceleration.Key, acceleration.Value));
                zPlot.Points2.Add(new DataPoint(acceleration.Key, 1.0));
            }

            // A fixed range rather than a data-driven one. Scaled components that fall outside
            // -1.1 to 1.1 are clipped unless the view is zoomed.
            var yAxis = CreateYAxis(1.1, -1.1, 1);
            XAxis = CreateXAxis();
            XAxis.AxisChanged += XAxis_AxisChanged;

            PlotModel = new PlotModel
            {
                Padding = new OxyThickness(Graph.Plot.Y_AXIS_LABEL_PADDING_LEFT, 10, Graph.Plot.Y_AXIS_LABEL_PADDING_RIGHT, 10),
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0),
                PlotAreaBorderColor = OxyColors.Transparent,
                AxisTierDistance = 0,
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

            Plot = new PlotView
            {
                Margin = 0,
                Model = PlotModel,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = PlotHeight,
            };

            // The series are added in X, Y, Z order, so later series draw over earlier ones where
            // their areas overlap.
            Plot.Model.Series.Add(xPlot);
            Plot.Model.Series.Add(yPlot);
            Plot.Model.Series.Add(zPlot);
            Content = Plot;
        }

        void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Each sample's components are divided by 1000 as doubles, so a raw 980 becomes 0.98 and
        /// -1000 becomes -1.0.
        /// </summary>
        private void PopulateOrientationDictionaries(List<Zalrevel.NeoBeat.HeartRateParametrized> heartRates)
        {
            foreach (var v in heartRates)
            {
                // Dictionary.Add throws ArgumentException on a repeated timestamp, so duplicate
                // samples abort construction.
                xAccelerations.Add(v.TimeStamp, v.AccelerateX / 1000d);
                yAccelerations.Add(v.TimeStamp, v.AccelerateY / 1000d);
                zAccelerations.Add(v.TimeStamp, v.AccelerateZ / 1000d);
            }
        }
    }
}
