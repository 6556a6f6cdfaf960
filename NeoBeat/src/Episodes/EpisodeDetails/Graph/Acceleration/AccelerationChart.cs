/*
 * Builds the acceleration section of an episode's detail view. It decodes the episode's
 * accelerometer payload and, only when that holds samples, places an AccelerationPlot in the grid.
 * It then adds a title and a small image pinned to the top right. The plot's axis-changed and
 * touch events are re-raised as this chart's own events. SetScale, ReSetScale and Refresh forward
 * to the plot and do nothing when no plot was created.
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

namespace NeoBeat.Episodes.EpisodeDetails.Graph.Acceleration
{
    public class AccelerationChart : Chart
    {
        /// <summary>
        /// Null until GetGanttGrid finds samples, so each member that uses it checks for null
        /// first.
        /// </summary>
        public AccelerationPlot AccelerationPlot;

        /// <summary>
        /// Loaded by name from an embedded resource.
        /// </summary>
        public ImageSource _axisImageSource =
            ImageSource.FromResource("NeoBeat.Episodes.EpisodeDetails.Graph.Images.axis-energy.png");

        private List<AccelerationDataParametrized> AccelerationData = new List<AccelerationDataParametrized>();

        public AccelerationChart(DbEpisode session, bool measureLabels = false)
        {
            // A null or malformed Base64 string throws here, before any view is built.
            AccelerationData =
                AccelerationDataParser.Parse(System.Convert.FromBase64String(session.AccelerometerDataContentBase64));

            // Must run before the axis image is sized, since the grid decides whether a plot
            // exists.
            Children.Add(GetGanttGrid(session, measureLabels));

            Children.Add(GetTitleLabel(Localization.Acceleration));

            var axisImage = new Image
            {
                Source = _axisImageSource,
                Aspect = Aspect.AspectFit
            };
            // Position-proportional flags with X 1 and Y 0 put the image at the top right corner.
            // Its width and height stay absolute at 174 / 4 = 43.5. PlotHeight is static, so this
            // works even when no plot exists.
            AbsoluteLayout.SetLayoutFlags(axisImage, AbsoluteLayoutFlags.PositionProportional);

            AbsoluteLayout.SetLayoutBounds(axisImage,
                new Rectangle(1, 0, AccelerationPlot.PlotHeight / 4, AccelerationPlot.PlotHeight / 4));
            
            // Added after the grid and title, so it is drawn on top of them.
            Children.Add(axisImage);
        }

        public void SetScale(LinearAxis linearAxis)
        {
            // Does nothing when the episode had no acceleration samples.
            if (AccelerationPlot != null) SetScale(linearAxis, AccelerationPlot.PlotModel, AccelerationPlot.XAxis);
        }

        /// <summary>
        /// Clears any zoom or pan on the plot, then redraws without touching the data.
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
            // The grid is returned whether or not a plot is added, so an episode without samples
            // still gets its grid.
            var ganttGrid = GetGanttGrid(Localization.Acceleration);

            if (AccelerationData.Any())
            {
                // Argument order differs from the energy plot: the flag comes before the
                // inactivity time in ms.
                AccelerationPlot = new AccelerationPlot(session.EpisodeLength * 1000,
                    AccelerationData, measureLabels, session.Inactivity * 1000);
                AccelerationPlot.AxisChanged += AccelerationPlot_AxisChanged;
                AccelerationPlot.TouchCompleted += AccelerationPlot_TouchCompleted;
                AccelerationPlot.TouchStarted += AccelerationPlot_TouchStarted;

                ganttGrid.Children.Add(AccelerationPlot, 1, 0);
            }

            return ganttGrid;
        }

        /// <summary>
        /// Keeps the original sender, which for touches is the plot's X axis, so listeners can read
        /// its range.
        /// </summary>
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
            // Does nothing when the episode had no acceleration samples.
            AccelerationPlot?.PlotModel.InvalidatePlot(false);
        }
    }
}
