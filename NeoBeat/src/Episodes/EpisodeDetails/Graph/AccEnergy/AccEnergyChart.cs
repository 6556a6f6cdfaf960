/*
 * Builds the acceleration-energy section of an episode view. It decodes the episode's base64 event
 * and accelerometer data, puts an AccEnergyPlot in a grid row under a localized title, and relays
 * the plot's touch and axis events through the chart's own events. The plot exists only when the
 * accelerometer data has samples, so each method that uses it checks for null first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NeoBeat.AppResources;
using NeoBeat.Models.Db;
using Zalrevel.NeoBeat.Files.EventData;
using Zalrevel.NeoBeat;
using OxyPlot.Axes;
using Xamarin.Forms;
using Convert = System.Convert;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.AccEnergy
{
    public class AccEnergyChart : Chart
    {
        private List<AccelerationDataParametrized> AccelerationData = new List<AccelerationDataParametrized>();
        private List<KeyValuePair<string, string>> EventData = new List<KeyValuePair<string, string>>();

        public AccEnergyPlot AccelerationPlot;

        /// <summary>
        /// Convert.FromBase64String throws on null or malformed content, so a bad episode fails
        /// here before any layout is built.
        /// </summary>
        public AccEnergyChart(DbEpisode episode, bool measureLabels = false)
        {
            EventData = EventDataParser.Parse(Convert.FromBase64String(episode.EventDataContentBase64));

            AccelerationData =
                AccelerationDataParser.Parse(Convert.FromBase64String(episode.AccelerometerDataContentBase64));

            // Must follow the parsing above, because GetGanttGrid reads AccelerationData and
            // EventData.
            Children.Add(GetGanttGrid(episode, measureLabels));

            Children.Add(GetTitleLabel(Localization.AccEnergy));
        }

        private void ChartTitleLabel_SizeChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Does nothing until a plot exists; otherwise it passes the plot's model and X axis to the
        /// other SetScale overload.
        /// </summary>
        public void SetScale(LinearAxis linearAxis)
        {
            if (AccelerationPlot != null) SetScale(linearAxis, AccelerationPlot.PlotModel, AccelerationPlot.XAxis);
        }

        /// <summary>
        /// Calls the plot's ResetAxis, then resets every axis of the model, then redraws;
        /// InvalidatePlot(false) redraws without re-reading series data.
        /// </summary>
        public void ReSetScale()
        {
            if (AccelerationPlot != null)
            {
                AccelerationPlot.ResetAxis();
                AccelerationPlot.PlotModel.ResetAllAxes();
                AccelerationPlot.PlotModel.InvalidatePlot(false);
            }
        }

        private Grid GetGanttGrid(DbEpisode session, bool measureLabels = false, double zoomFactor = 1)
        {
            var ganttGrid = GetGanttGrid(Localization.AccEnergy);

            if (AccelerationData.Any())
            {
                var name = EventDataNames.GetName(EventDataType.ECG_RATE);
                // The rate is read from the ECG rate event entry; a missing key yields null.
                var ecgRate = EventData.FirstOrDefault(ed => ed.Key == name).Value;

                // With no ECG rate entry the plot is given 250, the value it compares against.
                if (ecgRate == null) ecgRate = "250";

                // Episode length and inactivity are multiplied by 1000 to turn them into
                // milliseconds, so a 30 s episode passes 30000.
                AccelerationPlot = new AccEnergyPlot(session.EpisodeLength * 1000,
                    AccelerationData, ecgRate, session.Inactivity * 1000, measureLabels);
                AccelerationPlot.AxisChanged += AccelerationPlot_AxisChanged;
                AccelerationPlot.TouchCompleted += AccelerationPlot_TouchCompleted;
                AccelerationPlot.TouchStarted += AccelerationPlot_TouchStarted;

                // The plot goes in column 1, row 0 of the grid.
                ganttGrid.Children.Add(AccelerationPlot, 1, 0);
            }

            return ganttGrid;
        }

        private void AccelerationPlot_TouchStarted(object sender, EventArgs e)
        {
            TouchStarted?.Invoke(sender, e);
        }

        private void AccelerationPlot_TouchCompleted(object sender, EventArgs e)
        {
            TouchCompleted?.Invoke(sender, e);
        }

        private void AccelerationPlot_AxisChanged(object sender, EventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }

        internal void Refresh()
        {
            // Does nothing when no plot was created because there were no samples.
            AccelerationPlot?.PlotModel.InvalidatePlot(false);
        }
    }
}
