/*
 * Builds the heart-rate row of an episode's detail view. The constructor decodes the parameter
 * samples using the episode's firmware version. GetGanttGrid then puts a HeartRatePlot in the base
 * grid when samples exist and always adds a two-entry legend beneath it. The legend colours match
 * the line colours HeartRatePlot picks per signal quality. Touch and axis events from the plot are
 * re-raised through the chart's events, keeping the plot's sender.
 */
using System.Collections.Generic;
using System.Linq;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.Episodes.EpisodeDetails.Graph.Ecg;
using NeoBeat.Models.Db;
using OxyPlot.Axes;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.HeartRate
{
	public class HeartRateChart : Chart
    {
        public HeartRatePlot HeartRatePlot;
        List<Zalrevel.NeoBeat.HeartRateParametrized> HeartRates = new List<Zalrevel.NeoBeat.HeartRateParametrized>();

        public HeartRateChart(DbEpisode session, bool measureLabels = false) 
		{
            // This must run before GetGanttGrid, which reads HeartRates. new Version throws on a
            // malformed firmware string, and FromBase64String throws FormatException on invalid
            // base64.
            HeartRates = ParameterizedDataParser.Parse(System.Convert.FromBase64String(session.ParameterDataContentBase64), new System.Version(session.Firmware));

			List<Zalrevel.NeoBeat.EcgData> ecgData = EcgDataParser.Parse(System.Convert.FromBase64String(session.ECGDataContentBase64));

			// The grid is added before the title label, so it comes first in Children.
			Children.Add(GetGanttGrid(session, measureLabels));
			Children.Add(GetTitleLabel(AppResources.Localization.HeartRate));
		}

		public void SetScale(LinearAxis linearAxis)
        {
            // Does nothing when the episode had no parameter samples and so no plot.
            if (HeartRatePlot != null) SetScale(linearAxis, HeartRatePlot.PlotModel, HeartRatePlot.XAxis);
        }

		public void ReSetScale()
		{
			if (HeartRatePlot != null)
			{
				// Both resets run before InvalidatePlot(false), which redraws with the existing
				// series data.
				HeartRatePlot.ResetAxis();
				HeartRatePlot.PlotModel.ResetAllAxes();
				HeartRatePlot.PlotModel.InvalidatePlot(false);
			}
		}

		/// <summary>
		/// The plot goes in column 1, row 0, only when there are samples. The legend always goes in
		/// column 1, row 1, so an episode without samples still shows the legend.
		/// </summary>
		Grid GetGanttGrid(DbEpisode session, bool measureLabels = false, double zoomFactor = 1)
        {
            Grid grid = GetGanttGrid(AppResources.Localization.HeartRate);

            if (HeartRates.Any())
            {
                // Episode length and inactivity are multiplied by 1000 for the plot's millisecond
                // parameters. measureLabels is passed through unchanged.
                HeartRatePlot = new HeartRatePlot(session.EpisodeLength * 1000, HeartRates, session.Inactivity * 1000, measureLabels);
                HeartRatePlot.AxisChanged += HeartRatePlot_AxisChanged;
                HeartRatePlot.TouchCompleted += HeartRatePlot_TouchCompleted;
                HeartRatePlot.TouchStarted += HeartRatePlot_TouchStarted;
                grid.Children.Add(HeartRatePlot, 1, 0);
            }

            Grid colorIndicator = GetColorIndicator(measureLabels);
            grid.Children.Add(colorIndicator, 1, 1);

            return grid;
        }

        void HeartRatePlot_TouchStarted(object sender, System.EventArgs e)
        {
            TouchStarted?.Invoke(sender, e);
        }

        void HeartRatePlot_TouchCompleted(object sender, System.EventArgs e)
        {
            TouchCompleted?.Invoke(sender, e);
        }

        void HeartRatePlot_AxisChanged(object sender, System.EventArgs e)
        {
            AxisChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Builds a grid with two equal star columns (0.5 each). The left column holds the
        /// good-quality entry and the right the subpar one, each made of a colour swatch followed
        /// by its label.
        /// </summary>
        Grid GetColorIndicator(bool measureLabels)
        {
            Grid grid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });

            // At 16 by 3 the swatch looks like a short stretch of plot line, in the colour
            // HeartRatePlot uses for quality 2.
            BoxView goodColor = new BoxView
            {
                WidthRequest = 16,
                HeightRequest = 3,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.NeoBeatBlue,
            };

            Label goodText = new Label
            {
                Text = AppResources.Localization.GoodSignalQuality,
                TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText,
                FontSize = NeoBeat.Episodes.EpisodeDetails.Styles.EpisodeDetailsPageStyle.SmallFontSize,
            };
            // With measureLabels the label's size comes from the platform ITextWidthCalculator
            // instead of normal layout. That needs an implementation registered with
            // DependencyService.
            if (measureLabels)
            {
                goodText.HeightRequest = DependencyService.Get<DependencyServices.ITextWidthCalculator>().CalculateHeight(goodText.Text, (float)goodText.FontSize);
                goodText.WidthRequest = DependencyService.Get<DependencyServices.ITextWidthCalculator>().CalculateWidth(goodText.Text, (float)goodText.FontSize);
            }

            StackLayout goodTextLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { goodColor, goodText }
            };

            // This swatch uses the same colour HeartRatePlot gives segments whose quality is
            // anything other than 2.
            BoxView subparColor = new BoxView
            {
                WidthRequest = 16,
                HeightRequest = 3,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Util.StyleGuide.ChartLineSubparQualityColor,
            };

            Label subparText = new Label
            {
                Text = AppResources.Localization.SubparSignalQuality,
                TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.LightGrayText,
                FontSize = NeoBeat.Episodes.EpisodeDetails.Styles.EpisodeDetailsPageStyle.SmallFontSize,
            };
            if (measureLabels)
            {
                subparText.HeightRequest = DependencyService.Get<DependencyServices.ITextWidthCalculator>().CalculateHeight(subparText.Text, (float)subparText.FontSize);
                subparText.WidthRequest = DependencyService.Get<DependencyServices.ITextWidthCalculator>().CalculateWidth(subparText.Text, (float)subparText.FontSize);
            }

            StackLayout subparTextLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { subparColor, subparText }
            };

            grid.Children.Add(goodTextLayout, 0, 0);
            grid.Children.Add(subparTextLayout, 1, 0);

            // The left margin uses the same constant as the plot's left padding, so the legend
            // starts where the plot area does.
            grid.Margin = new Thickness(Graph.Plot.Y_AXIS_LABEL_PADDING_LEFT, 0, 0, 0);

            return grid;
        }
    }
}
