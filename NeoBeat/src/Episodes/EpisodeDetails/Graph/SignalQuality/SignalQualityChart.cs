/*
 * Turns a stored episode into a titled signal-quality chart section. The constructor decodes three
 * base64 payloads: ECG samples, parameter records read with the firmware version, and event
 * key-value pairs. It then builds a grid holding a SignalQualityPlot and a title label. The plot
 * is drawn from the ECG samples, at a time step picked from the event data's ECG rate, but it is
 * created only when parameter records exist. Its axis and touch events are forwarded through the
 * chart's events, and SetScale, ReSetScale and Refresh act on it when present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NeoBeat.AppResources;
using NeoBeat.Models.Db;
using Zalrevel.NeoBeat;
using NeoBeat.DependencyServices;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.Util;
using OxyPlot.Axes;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.SignalQuality
{
    public class SignalQualityChart : Chart
    {
        public SignalQualityPlot SignalQualityPlot;
        List<HeartRateParametrized> HeartRates = new List<HeartRateParametrized>();
        List<EcgData> EcgData = new List<EcgData>();
        List<KeyValuePair<string, string>> EventData = new List<KeyValuePair<string, string>>();

		public SignalQualityChart(DbEpisode session, bool measureLabels = false)
		{
            // All three decodes must finish before GetGanttGrid, which reads HeartRates, EcgData
            // and EventData. FromBase64String throws on null or malformed content, which fails the
            // whole constructor.
            EcgData = EcgDataParser.Parse(Convert.FromBase64String(session.ECGDataContentBase64));
            HeartRates = ParameterizedDataParser.Parse(Convert.FromBase64String(session.ParameterDataContentBase64), new Version(session.Firmware));
			EventData = EventDataParser.Parse(Convert.FromBase64String(session.EventDataContentBase64));
            Children.Add(GetGanttGrid(session, measureLabels));
            Children.Add(GetTitleLabel(Localization.SignalQuality));
		}

        public void SetScale(LinearAxis linearAxis)
        {
            if (this.SignalQualityPlot != null) SetScale(linearAxis, this.SignalQualityPlot.PlotModel, this.SignalQualityPlot.XAxis);
        }

        public void ReSetScale()
        {
            if (this.SignalQualityPlot != null)
            {
                // The plot's axis state is reset first, then all model axes, and then a redraw
                // runs that keeps the series data as it is.
                this.SignalQualityPlot.ResetAxis();
                this.SignalQualityPlot.PlotModel.ResetAllAxes();
                this.SignalQualityPlot.PlotModel.InvalidatePlot(false);
            }
        }

        Grid GetGanttGrid(DbEpisode session, bool measureLabels = false, double zoomFactor = 1)
        {
            var ganttGrid = GetGanttGrid(Localization.SignalQuality);

            // Without heart-rate records no plot is made and SignalQualityPlot stays null, so
            // SetScale, ReSetScale and Refresh then do nothing.
            if (HeartRates.Any())
			{
				var ecgDataName = EventDataNames.GetName(EventDataType.ECG_RATE);
                // Falls back to "250" when the event data has no ECG rate entry, which selects the
                // 250 Hz time step in the plot.
                var ecgRate = EventData.FirstOrDefault(ed => ed.Key == ecgDataName).Value ?? "250";

				// The episode length and inactivity are multiplied by 1000 here, and the plot's
				// first parameter is named sessionEndMs.
				SignalQualityPlot = new SignalQualityPlot(session.EpisodeLength * 1000, EcgData, ecgRate, session.Inactivity * 1000, measureLabels);
                SignalQualityPlot.AxisChanged += SignalQualityPlot_AxisChanged;
                SignalQualityPlot.TouchCompleted += SignalQualityPlot_TouchCompleted;
                SignalQualityPlot.TouchStarted += SignalQualityPlot_TouchStarted;
				ganttGrid.Children.Add(SignalQualityPlot, 1, 0);
			}

			return ganttGrid;
        }

        void SignalQualityPlot_TouchStarted(object sender, EventArgs e)
        {
            TouchStarted?.Invoke(sender, e);
        }

        void SignalQualityPlot_TouchCompleted(object sender, EventArgs e)
        {
            TouchCompleted?.Invoke(sender, e);
        }

        void SignalQualityPlot_AxisChanged(object sender, EventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }

        internal void Refresh()
        {
            // Repaints the plot with InvalidatePlot(false), so the series data is not recomputed.
            SignalQualityPlot?.PlotModel.InvalidatePlot(false);
        }
    }
}
