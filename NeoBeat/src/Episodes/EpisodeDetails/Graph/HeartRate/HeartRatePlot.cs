/*
 * Turns decoded parameter samples into a heart-rate line chart. Samples are split into line
 * segments: a segment ends where the heart rate is zero or where signal quality changes. Each
 * segment is coloured blue for quality 2 and with the subpar colour otherwise. After the axes and
 * PlotModel are built, touch and x-axis changes are re-raised through the base Plot's events with
 * the x-axis as sender, and the segments are added to the PlotView that becomes Content.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Forms;
using NeoBeat.Episodes.EpisodeDetails.Graph;
using NeoBeat.Util;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.HeartRate
{
    public class HeartRatePlot : Graph.Plot
    {
        /// <summary>
        /// A sentinel meaning no valid sample has been seen yet. While it holds, no segment is
        /// closed.
        /// </summary>
        const int DefaultSignalQuality = -100;
        /// <summary>
        /// The only quality value drawn in the good (blue) colour.
        /// </summary>
        const int GoodSignalQuality = 2;

        public PlotView Plot;
        public PlotModel PlotModel;
        public LinearAxis XAxis;
        public LinearAxis YAxis;
        public List<Zalrevel.NeoBeat.HeartRateParametrized> _heartRates;
        public static double PlotHeight = 174;

        public HeartRatePlot(int sessionEndMs, List<Zalrevel.NeoBeat.HeartRateParametrized> heartRates, int timeout, bool measureLabels = false)
            : base(sessionEndMs, timeout)
        {
            _heartRates = heartRates;

			LineSeries series = new LineSeries { InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline };
			List<LineSeries> series_list = new List<LineSeries>();
            int currentSignalQuality = DefaultSignalQuality;

			// When any positive rate exceeds 200, the y-axis top is raised from 200 to 250.
			bool heartRate200Reached = false;
			foreach (var heartRate in heartRates)
			{
				bool heartRatePointFound = false;
				if (heartRate.HeartRate > 0)
				{
					heartRatePointFound = true;
					series.Points.Add(new DataPoint(heartRate.TimeStamp, heartRate.HeartRate));
                    if(heartRate.HeartRate > 200)
                    {
                        heartRate200Reached = true;
                    }
				}

				// Trace with samples (t0,80,q2), (t1,82,q2), (t2,85,q1), (t3,0), (t4,90,q1). The
				// blue segment gets t0 to t2. A subpar segment gets t2 alone and is closed by the
				// zero at t3. A final subpar segment gets t4.
				if (!heartRatePointFound || heartRate.SignalQuality != currentSignalQuality)
				{
					if (currentSignalQuality != DefaultSignalQuality)
					{
						if (series.Points.Any())
						{
							SetupSeries(series, currentSignalQuality);
							series_list.Add(series);
						}

						series = new LineSeries { InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline };

						if (heartRatePointFound)
						{
							// When quality changes on a valid sample, the point was already added
							// to the closing segment, so both segments share it and the line stays
							// joined.
							series.Points.Add(new DataPoint(heartRate.TimeStamp, heartRate.HeartRate));
						}
					}

					// A zero-rate sample keeps the previous quality. Consecutive zeros only create
					// empty series, which are never added.
					if (heartRatePointFound)
					{
						currentSignalQuality = heartRate.SignalQuality;
					}
				}
			}

			// The last open segment is never closed inside the loop, so it is styled and added
			// here.
			if (series.Points.Any())
			{
				SetupSeries(series, currentSignalQuality);
				series_list.Add(series);
			}

            YAxis = CreateYAxis(heartRate200Reached ? 250 : 200, 0, 100);
            XAxis = CreateXAxis();
            XAxis.AxisChanged += XAxis_AxisChanged;

			PlotModel = new PlotModel
            {
                Padding = new OxyThickness(Graph.Plot.Y_AXIS_LABEL_PADDING_LEFT, 10, Graph.Plot.Y_AXIS_LABEL_PADDING_RIGHT, 10),
                PlotAreaBorderThickness = new OxyThickness(0),
                PlotMargins = new OxyThickness(0),
                AxisTierDistance = 0,
                PlotAreaBorderColor = OxyColors.Transparent,
            };
			PlotModel.Axes.Add(YAxis);
            PlotModel.Axes.Add(XAxis);

            PlotModel.TouchStarted += (c, d) =>
            {
                // Subscribers receive the x-axis as sender and null event arguments.
                TouchStarted?.Invoke(XAxis, null);
            };

            PlotModel.TouchCompleted += (c, d) =>
            {
                TouchCompleted?.Invoke(XAxis, null);
            };

            Plot = new PlotView
            {
                Margin = 0,
                Model = PlotModel,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = PlotHeight,
            };

			foreach (var serie in series_list)
			{
				Plot.Model.Series.Add(serie);
			}

			Content = Plot;
		}

       void XAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }

        private void SetupSeries(LineSeries lineSeries, int signalQuality)
        {
			// Any quality other than exactly 2, including negative values, uses the subpar colour.
			lineSeries.Color = signalQuality == GoodSignalQuality ? StyleGuideBase.NeoBeatBlue.ToOxyColor() : StyleGuide.ChartLineSubparQualityColor.ToOxyColor();
			lineSeries.StrokeThickness = 3;
            lineSeries.InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline;
        }
    }
}
