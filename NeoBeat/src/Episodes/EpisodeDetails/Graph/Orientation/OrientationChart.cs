/*
 * Turns a stored episode into a titled orientation chart section. The constructor decodes the
 * base64 parameter data into heart-rate records, using the episode's firmware version. It then
 * adds a grid, which holds an OrientationPlot only when records exist, followed by a title label.
 * The plot's axis and touch events are re-raised through the chart's own events, and SetScale and
 * ReSetScale act on the plot only when it exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.AppResources;
using NeoBeat.Models.Db;
using Zalrevel.NeoBeat;
using NeoBeat.DependencyServices;
using OxyPlot.Axes;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Orientation
{
    public class OrientationChart : Chart
    {
        public OrientationPlot OrientationPlot;
        List<HeartRateParametrized> HeartRates = new List<HeartRateParametrized>();

		public OrientationChart(DbEpisode session, bool measureLabels = false)
		{
            // Must run before GetGanttGrid, which decides from HeartRates whether to build the
            // plot. FromBase64String throws on null or malformed content, which fails the whole
            // constructor.
            HeartRates = ParameterizedDataParser.Parse(Convert.FromBase64String(session.ParameterDataContentBase64), new Version(session.Firmware));
            Children.Add(GetGanttGrid(session, measureLabels));
            Children.Add(GetTitleLabel(Localization.Orientation));
		}

        public void SetScale(LinearAxis linearAxis)
        {
            if (this.OrientationPlot != null) SetScale(linearAxis, this.OrientationPlot.PlotModel, this.OrientationPlot.XAxis);
        }

        public void ReSetScale()
        {
            if (this.OrientationPlot != null)
            {
                // Resets the plot's own axis state, then every axis of its model, then redraws
                // with InvalidatePlot(false), which repaints without re-updating series data.
                this.OrientationPlot.ResetAxis();
                this.OrientationPlot.PlotModel.ResetAllAxes();
                this.OrientationPlot.PlotModel.InvalidatePlot(false);
            }
        }

        Grid GetGanttGrid(DbEpisode session, bool measureLabels = false, double zoomFactor = 1)
        {
            var ganttGrid = GetGanttGrid(Localization.Orientation);

            // With no parameter records OrientationPlot stays null, and SetScale and ReSetScale
            // then do nothing.
            if (HeartRates.Any())
			{
                OrientationPlot = new OrientationPlot(session.EpisodeLength * 1000, HeartRates, session.Inactivity * 1000, measureLabels);
                // The handlers are attached here, where the plot is created, and this method runs
                // once from the constructor.
                OrientationPlot.AxisChanged += OrientationPlot_AxisChanged;
                OrientationPlot.TouchCompleted += OrientationPlot_TouchCompleted;
                OrientationPlot.TouchStarted += OrientationPlot_TouchStarted;
				ganttGrid.Children.Add(OrientationPlot, 1, 0);
			}

			return ganttGrid;
        }

        void OrientationPlot_TouchStarted(object sender, EventArgs e)
        {
            TouchStarted?.Invoke(sender, e);
        }

        void OrientationPlot_TouchCompleted(object sender, EventArgs e)
        {
            TouchCompleted?.Invoke(sender, e);
        }

        void OrientationPlot_AxisChanged(object sender, EventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }
    }
}
