/*
 * Provides two chart building blocks. Chart is an abstract AbsoluteLayout with shared touch and
 * axis events, plus helpers that copy or reset axis ranges and build a 10%/90% grid and a rotated
 * title label. Plot is a ContentView that keeps the session end and timeout in milliseconds and
 * builds the OxyPlot axes. Its x-axis range is (session end − timeout) in whole seconds plus two,
 * and ResetAxis restores that range on the axis that CreateXAxis created last. The y-axis is
 * fixed, with pan and zoom turned off.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Xamarin.Forms;
using NeoBeat.DependencyServices;
using NeoBeat.Util;

namespace NeoBeat.Episodes.EpisodeDetails.Graph
{
  public abstract class Chart : AbsoluteLayout
  {
    /// <summary>
    /// Events are public fields that start as empty delegates, so they can be invoked even when
    /// nothing has subscribed.
    /// </summary>
    public EventHandler AxisChanged = delegate { };
    public EventHandler TouchCompleted = delegate { };
    public EventHandler TouchStarted = delegate { };
    public EventHandler<AxisChangedEventArgs> DidPan = delegate { };
    
    protected Chart()
    {
      InputTransparent = false;
    }

    /// <summary>
    /// Copies the visible range of scale onto linearAxis, keeping two charts in step.
    /// InvalidatePlot(false) redraws without updating series data.
    /// </summary>
    public void SetScale(LinearAxis scale, PlotModel plotModel, LinearAxis linearAxis)
    {
      linearAxis.Zoom(scale.ActualMinimum, scale.ActualMaximum);
      plotModel.InvalidatePlot(false);
    }

    /// <summary>
    /// Reset drops any zoom or pan so the axis goes back to its configured range.
    /// </summary>
    public void ReSetScale(PlotModel plotModel, LinearAxis linearAxis)
    {
      linearAxis.Reset();
      plotModel.InvalidatePlot(false);
    }

    public Grid GetGanttGrid(string chartTitle)
    {
      var grid = new Grid
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        Padding = new Thickness(0, 4, 0, 0)
      };

      // Proportional bounds (0,0,1,1) together with the All flag make the grid fill the whole
      // layout.
      SetLayoutFlags(grid, AbsoluteLayoutFlags.All);
      SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));

      // Star weights 0.1 and 0.9 give the title column a tenth of the width and the plot nine
      // tenths.
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });

      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

      grid.RowSpacing = 5;
      return grid;
    }

    public Label GetTitleLabel(string text)
    {
      var label = new Label
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.FillAndExpand,
        TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.DarkerGrayText,
        FontSize = Styles.EpisodeDetailsPageStyle.MediumSmallFontSize,
        LineBreakMode = LineBreakMode.NoWrap,
        Text = text,
        Rotation = -90
      };

      // The text is measured by the platform, because the bounds below need the unrotated size of
      // the label.
      var width = DependencyService.Get<ITextWidthCalculator>().CalculateWidth(text, (float)Styles.EpisodeDetailsPageStyle.MediumSmallFontSize);
      var height = DependencyService.Get<ITextWidthCalculator>().CalculateHeight(text, (float)Styles.EpisodeDetailsPageStyle.MediumSmallFontSize);
      // Rotation turns the label about its centre, so an x of −width/2 + margin places that centre
      // at ChartTitleMargin. For example, width 100 and margin 8 give x = −42, centre 8. With
      // YProportional, y 0.5 centres the label vertically.
      SetLayoutBounds(label, new Rectangle(0 - width / 2 + Styles.EpisodeDetailsPageStyle.ChartTitleMargin, 0.5, width, height));
      SetLayoutFlags(label, AbsoluteLayoutFlags.YProportional);

      return label;
    }
  }

  public class Plot : ContentView
  {
    public EventHandler AxisChanged = delegate { };
    public EventHandler TouchCompleted = delegate { };
    public EventHandler TouchStarted = delegate { };

    /// <summary>
    /// Integer division truncates, so 90,500 ms becomes 90 seconds.
    /// </summary>
    public readonly int _sessionEndSeconds;
    private readonly int _sessionEndMs; 
    private readonly int _timeoutMs;

    private TimeSpanAxis _xAxis;

    public static double Y_AXIS_LABEL_PADDING_LEFT = 45;
    public static double Y_AXIS_LABEL_PADDING_RIGHT = 16; 

    /// <summary>
    /// Both values are in milliseconds.
    /// </summary>
    public Plot(int sessionEndMs, int timeoutMs)
    {
      _sessionEndSeconds = sessionEndMs / 1000;
      _sessionEndMs = sessionEndMs;

      _timeoutMs = timeoutMs;
      Margin = 0;
      Padding = 0;
    }

    /// <summary>
    /// Does nothing until CreateXAxis has run. It restores the same bounds that CreateXAxis sets,
    /// which undoes any pan or zoom limits.
    /// </summary>
    public void ResetAxis()
    {
      if (_xAxis != null)
      {
        _xAxis.Minimum = 0;
        _xAxis.AbsoluteMinimum = 0;
        _xAxis.Maximum = _sessionEndMs / 1000 - _timeoutMs / 1000 + 2; //Need +2 here so pan to end works (if we have to resize graph to do post-session pan to end which actually happens!!!)
        _xAxis.AbsoluteMaximum = _sessionEndMs / 1000 - _timeoutMs / 1000 + 2;
      }
    }

    public OxyPlot.Axes.TimeSpanAxis CreateXAxis()
    {
      // Kept in _xAxis so ResetAxis can restore it; calling this again replaces that reference.
      // Each term is divided separately: 120,000 and 30,000 ms give 120 − 30 + 2 = 92. Transparent
      // text hides the labels but keeps the gridlines.
      _xAxis = new TimeSpanAxis()
      {
        Position = AxisPosition.Bottom,
        Minimum = 0,
        Maximum = _sessionEndMs / 1000 - _timeoutMs / 1000 + 2, //Need +2 here so pan to end works (if we have to resize graph to do post-session pan to end which actually happens!!!)
        AbsoluteMaximum = _sessionEndMs / 1000 - _timeoutMs / 1000 + 2,
        TickStyle = TickStyle.None,
        TextColor = OxyColors.Transparent,
        MajorGridlineColor = StyleGuide.GridLineColor.ToOxyColor(),
        MajorGridlineStyle = LineStyle.Solid,
        AbsoluteMinimum = 0,
        IsAxisVisible = true,
        IsPanEnabled = true,
        IsZoomEnabled = true
      };

      return _xAxis;
    }

    public OxyPlot.Axes.LinearAxis CreateYAxis(double max, double min, double step)
    {
      // MaximumPadding 0 puts max at the top edge. Outside ticks with transparent tick lines keep
      // the labels without drawing tick marks.
      var yAxis = new LinearAxis()
      {
        MaximumPadding = 0,
        TickStyle = TickStyle.Outside,
        TicklineColor = OxyColors.Transparent,
        TextColor = Zalrevel.NeoBeat.Forms.StyleGuideBase.DarkerGrayText.ToOxyColor(),
        MinorTicklineColor = OxyColors.Transparent,
        Maximum = max,
        Minimum = min,
        MajorStep = step,
        IsPanEnabled = false,
        IsZoomEnabled = false,
        MajorGridlineColor = StyleGuide.GridLineColor.ToOxyColor(),
        MajorGridlineStyle = LineStyle.Solid,
      };

      return yAxis;
    }
  }
}
