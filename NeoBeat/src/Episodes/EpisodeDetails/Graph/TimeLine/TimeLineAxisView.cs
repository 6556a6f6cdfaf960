/*
 * Builds the timeline header for an episode as a Chart. One grid holds a hidden reset button and a
 * "viewer time" label, which share row 0 and span both columns, and a TimeLinePlot in the wide
 * second column. Touch and axis events from the plot are passed on through this view's own events
 * with the plot as sender, and tapping the reset button raises ResetClicked. ReSetScale returns
 * the plot to its full range, and SetScale copies another axis's visible range onto the plot's X
 * axis.
 */
using System;
using NeoBeat.DependencyServices;
using NeoBeat.Models.Db;
using Xamarin.Forms;
using NeoBeat.AppResources;
using OxyPlot.Axes;
using Zalrevel.NeoBeat.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.TimeLine
{
  public class TimeLineAxisView : Chart
  {
    private readonly Grid _grid;
    public TimeLinePlot TimeLinePlot;
    public StackLayout ResetButtonContainer;
    public Label TimeLabel;
    public EventHandler ResetClicked = delegate { };

    public TimeLineAxisView(DbEpisode session, bool measureLabel = false)
    {
      _grid = new Grid
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.StartAndExpand
      };

      _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.1, GridUnitType.Star) });
      _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
      _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

      SetLayoutFlags(_grid, AbsoluteLayoutFlags.All);
      SetLayoutBounds(_grid, new Rectangle(0, 0, 1, 1));

      // For example, an EpisodeLength of 300 s becomes 300,000 ms.
      var timeLineEpisodeLength = session.EpisodeLength * 1000; // turn from seconds to ms
      ResetButtonContainer = new StackLayout
      {
        HorizontalOptions = LayoutOptions.StartAndExpand,
        BackgroundColor = StyleGuideBase.NeoBeatBlue,
        Padding = new Thickness(8, 4, 8, 4),
        IsVisible = false,
        Children =
        {
          new Label
          {
            Text = Localization.Reset,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Color.White,
            FontSize = Styles.EpisodeDetailsPageStyle.MediumSmallFontSize,
            LineBreakMode = LineBreakMode.NoWrap
          }
        }
      };
      // ResetClicked is raised with null event args, so handlers must not rely on them.
      ResetButtonContainer.GestureRecognizers.Add(new TapGestureRecognizer
      {
        Command = new Command(() => ResetClicked?.Invoke(this, null)),
      });
      // The button and TimeLabel both sit in cell (0,0) across both columns and overlap. The
      // button starts hidden, so the label shows by default.
      _grid.Children.Add(ResetButtonContainer, 0, 0);
      Grid.SetColumnSpan(ResetButtonContainer, _grid.ColumnDefinitions.Count);

      TimeLabel = new Label
      {
        HorizontalOptions = LayoutOptions.StartAndExpand,
        VerticalOptions = LayoutOptions.Center,
        TextColor = StyleGuideBase.NeoBeatBlue,
        FontSize = Styles.EpisodeDetailsPageStyle.MediumSmallFontSize,
        LineBreakMode = LineBreakMode.NoWrap,
        Text = Localization.ViewerTime,
        Margin = new Thickness(0, 4, 0, 4)
      };

      // When measureLabel is set, the label gets a fixed width and height from platform text
      // measurement instead of sizing itself.
      if (measureLabel)
      {
        TimeLabel.HeightRequest = DependencyService.Get<ITextWidthCalculator>().CalculateHeight(Localization.ViewerTime, (float)TimeLabel.FontSize);
        TimeLabel.WidthRequest = DependencyService.Get<ITextWidthCalculator>().CalculateWidth(Localization.ViewerTime, (float)TimeLabel.FontSize);
      }

      _grid.Children.Add(TimeLabel, 0, 0);
      Grid.SetColumnSpan(TimeLabel, _grid.ColumnDefinitions.Count);

      TimeLinePlot = new TimeLinePlot(timeLineEpisodeLength, 1, session.Inactivity);
      TimeLinePlot.AxisChanged += TimeLinePlot_AxisChanged;
      TimeLinePlot.TouchCompleted += TimeLinePlot_TouchCompleted;
      TimeLinePlot.TouchStarted += TimeLinePlot_TouchStarted;
      // Spanning the full row count keeps the plot covering every row if more rows are added.
      _grid.Children.Add(TimeLinePlot, 1, 0);
      Grid.SetRowSpan(TimeLinePlot, _grid.RowDefinitions.Count);

      Children.Add(_grid);
    }

    private void TimeLinePlot_TouchStarted(object sender, System.EventArgs e)
    {
      TouchStarted?.Invoke(sender, e);
    }

    /// <summary>
    /// The custom axis bounds are reset before ResetAllAxes so that the redraw uses them.
    /// </summary>
    public void ReSetScale()
    {
      TimeLinePlot.ResetAxis(); //We need to reset our custom axis setting
      TimeLinePlot.PlotModel.ResetAllAxes();
      TimeLinePlot.PlotModel.InvalidatePlot(false);
    }

    private void TimeLinePlot_TouchCompleted(object sender, System.EventArgs e)
    {
      TouchCompleted?.Invoke(sender, e);
    }

    private void TimeLinePlot_AxisChanged(object sender, System.EventArgs e)
    {
      AxisChanged?.Invoke(sender, e);
    }

    /// <summary>
    /// Unlike Chart.SetScale, this passes true to InvalidatePlot, so series data is updated as
    /// well.
    /// </summary>
    public void SetScale(LinearAxis linear, int timeout)
    {
      TimeLinePlot.XAxis.Zoom(linear.ActualMinimum, linear.ActualMaximum);
      TimeLinePlot.PlotModel.InvalidatePlot(true);
    }
  }
}
