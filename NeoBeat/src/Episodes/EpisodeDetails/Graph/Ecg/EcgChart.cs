/*
 * Builds the ECG row of an episode's detail view. The constructor decodes the episode's base64 ECG
 * samples and event records, then GetGanttGrid places an EcgPlot in the base grid, but only when
 * samples exist, and a title label follows. The plot's touch and axis events are re-raised through
 * the chart's own events, and SetScale and ReSetScale act only when a plot was created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.DependencyServices;
using NeoBeat.Episodes.EpisodeDetails.Graph.Orientation;
using NeoBeat.Models.Db;
using OxyPlot.Axes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Ecg
{
	public class EcgChart : Chart
    {
        public EcgPlot EcgPlot;

        private List<Zalrevel.NeoBeat.EcgData> EcgData;
        private List<KeyValuePair<string, string>> EventData;

		public EcgChart(DbEpisode episode)
		{
            // Both lists must be filled before GetGanttGrid runs, because it reads them. Invalid
            // base64 makes FromBase64String throw FormatException.
            EcgData = EcgDataParser.Parse(System.Convert.FromBase64String(episode.ECGDataContentBase64));
            EventData = EventDataParser.Parse(System.Convert.FromBase64String(episode.EventDataContentBase64));
            Children.Add(GetGanttGrid(episode));
			Children.Add(GetTitleLabel(AppResources.Localization.ECG));
        }

		public void SetScale(LinearAxis linearAxis)
        {
            if (EcgPlot != null) 
            { 
                SetScale(linearAxis, EcgPlot.PlotModel, EcgPlot.XAxis);
            }
        }

		public void ReSetScale()
		{
            if (EcgPlot != null)
            {
                // The plot's own axis reset runs first. OxyPlot then clears zoom and pan on every
                // axis and redraws without refreshing series data.
                EcgPlot.ResetAxis();
                EcgPlot.PlotModel.ResetAllAxes();
                EcgPlot.PlotModel.InvalidatePlot(false);
            }
		}

		Grid GetGanttGrid(DbEpisode session)
        {
            var grid = GetGanttGrid(AppResources.Localization.ECG);

            if (EcgData.Any())
            {
                string name = EventDataNames.GetName(EventDataType.ECG_RATE);
                // For a missing key, FirstOrDefault yields a default pair whose Value is null, so
                // the rate falls back to "250". With duplicate keys the first match wins.
                string measurementFrequency = EventData.FirstOrDefault(ed => ed.Key == name).Value ?? "250";
                // Episode length and inactivity are multiplied by 1000 for the plot's millisecond
                // parameters, so 60 becomes 60000.
                EcgPlot = new EcgPlot(session.EpisodeLength * 1000, EcgData, measurementFrequency, session.Inactivity * 1000);
                EcgPlot.AxisChanged += EcgPlot_AxisChanged;
                EcgPlot.TouchCompleted += EcgPlot_TouchCompleted;
                EcgPlot.TouchStarted += EcgPlot_TouchStarted;
                grid.Children.Add(EcgPlot, 1, 0);
            }

            return grid;
        }

        void EcgPlot_TouchStarted(object sender, System.EventArgs e)
        {
            TouchStarted?.Invoke(sender, e);
        }

        void EcgPlot_TouchCompleted(object sender, System.EventArgs e)
        {
            TouchCompleted?.Invoke(sender, e);
        }

        void EcgPlot_AxisChanged(object sender, System.EventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }
    }
}
