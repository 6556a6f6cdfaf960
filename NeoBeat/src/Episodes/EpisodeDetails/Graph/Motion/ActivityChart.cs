/*
 * Builds the activity row of an episode's detail view. The constructor decodes the episode's
 * parameter samples, then GetGanttGrid places an ActivityPlot in the base grid only when there is
 * at least one sample, and a title label follows. Touch and axis events from the plot are
 * re-raised through the chart's own events.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.Episodes.EpisodeDetails.Graph.Ecg;
using NeoBeat.Models.Db;
using OxyPlot.Axes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Motion
{
	public class ActivityChart : Chart
    {
        public ActivityPlot ActivityPlot;
        List<Zalrevel.NeoBeat.HeartRateParametrized> HeartRates = new List<Zalrevel.NeoBeat.HeartRateParametrized>();

        public ActivityChart(DbEpisode session, bool measureLabels = false) 
		{
            // The samples must be parsed before GetGanttGrid reads them. The firmware string must
            // parse as a Version, or the constructor throws.
            HeartRates = ParameterizedDataParser.Parse(System.Convert.FromBase64String(session.ParameterDataContentBase64), new System.Version(session.Firmware));
            Children.Add(GetGanttGrid(session, measureLabels));
			Children.Add(GetTitleLabel(AppResources.Localization.Activity));
		}

		/// <summary>
		/// ActivityPlot is only created when samples exist, so this and ReSetScale do nothing
		/// for an episode with no parameter data.
		/// </summary>
		public void SetScale(LinearAxis linearAxis)
        {
            if (ActivityPlot != null) SetScale(linearAxis, ActivityPlot.PlotModel, ActivityPlot.XAxis);
        }

		public void ReSetScale()
		{
			if (ActivityPlot != null)
			{
				ActivityPlot.ResetAxis();
				ActivityPlot.PlotModel.ResetAllAxes();
				ActivityPlot.PlotModel.InvalidatePlot(false);
			}
		}

		Grid GetGanttGrid(DbEpisode session, bool measureLabels = false, double zoomFactor = 1)
        {
            var grid = GetGanttGrid(AppResources.Localization.Activity);

            // This guard matters because ActivityPlot takes Max over the samples, which throws on
            // an empty list.
            if (HeartRates.Any())
            {
                // Episode length and inactivity are multiplied by 1000 for the plot's millisecond
                // parameters. The plot goes in column 1, row 0.
                ActivityPlot = new ActivityPlot(session.EpisodeLength * 1000, HeartRates, session.Inactivity * 1000, measureLabels);
                ActivityPlot.AxisChanged += ActivityPlot_AxisChanged;
                ActivityPlot.TouchCompleted += ActivityPlot_TouchCompleted;
                ActivityPlot.TouchStarted += ActivityPlot_TouchStarted;
                grid.Children.Add(ActivityPlot, 1, 0);
            }

            return grid;
        }

        void ActivityPlot_TouchStarted(object sender, System.EventArgs e)
        {
            TouchStarted?.Invoke(sender, e);
        }

        void ActivityPlot_TouchCompleted(object sender, System.EventArgs e)
        {
            TouchCompleted?.Invoke(sender, e);
        }

        void ActivityPlot_AxisChanged(object sender, System.EventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }
	}
}
