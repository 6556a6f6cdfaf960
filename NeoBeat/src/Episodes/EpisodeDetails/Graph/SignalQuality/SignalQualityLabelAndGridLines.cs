/*
 * Draws the category scale behind the signal-quality plot. It places numLines horizontal grid
 * lines, spaced evenly upward from the bottom edge, and numLines − 1 text labels in the left
 * padding, each centred between two adjacent lines. Positions are RelativeLayout constraints,
 * which are lambdas evaluated at layout time against the parent's current size, so the lines and
 * labels follow resizing. The label for band i comes from GetCategoryTitleByIndex, so band 0 at
 * the bottom is no contact and band 4 is good.
 */
using Zalrevel.NeoBeat.Forms;
using NeoBeat.AppResources;
using NeoBeat.DependencyServices;
using OxyPlot.Xamarin.Forms;
using Xamarin.Forms;
using Zalrevel.NeoBeat.Views;
using ExtensionMethods = OxyPlot.Xamarin.Forms.ExtensionMethods;
using NeoBeat.Util;

namespace NeoBeat.Episodes.EpisodeDetails.Graph.SignalQuality
{
    public class SignalQualityLabelAndGridLines : RelativeLayout
    {
        /// <summary>
        /// Computed once from the platform's Small label size and shared by every instance. It is
        /// also passed to the width calculator, so the measured and rendered text agree.
        /// </summary>
        static double FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        readonly int _sessionEndSeconds;

        public SignalQualityLabelAndGridLines(double plotHeight, int sessionEndSeconds, int numLines, bool measureLabels = false)
        {
            _sessionEndSeconds = sessionEndSeconds;
            HeightRequest = plotHeight;

            for (int i = 0; i < numLines; i++) {
                var line = new BoxView
                {
                    HeightRequest = 1,
                    Color = Util.StyleGuide.GridLineColor,
                };

                // These are loop-local copies for the lambdas below. A for loop's variable is
                // shared across iterations, so capturing i directly would make every line use its
                // final value.
                var lineCount = numLines;
                var lineNum = i;
                Children.Add(line,
                             Constraint.RelativeToParent((parent) => { return parent.X + Plot.Y_AXIS_LABEL_PADDING_LEFT; }),
                             Constraint.RelativeToParent((parent) => { return GetLineYOffset(parent, lineNum, lineCount); }),
                             Constraint.RelativeToParent((parent) => { return parent.Width - Plot.Y_AXIS_LABEL_PADDING_LEFT - Plot.Y_AXIS_LABEL_PADDING_RIGHT; }),
                             Constraint.RelativeToParent((parent) => { return 1; })
                );
            }

            for (int i = 0; i < numLines - 1; i++) {
                string matchingText = GetCategoryTitleByIndex(i);

                // The measured text width sets both the label's WidthRequest and its X offset,
                // which right-aligns each label against the plot's left padding.
                double textLabelWidth = DependencyService.Get<ITextWidthCalculator>().CalculateWidth(matchingText, (float)FontSize);

                var label = new NeoLabel(App.IsPhone)
                {
                    Text = matchingText,
                    TextColor = StyleGuideBase.DarkGreyText,
                    FontSize = FontSize,
                    WidthRequest = textLabelWidth,
                    HeightRequest = plotHeight / 6,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.End
                };

                var gridlineNumber = i;
                Children.Add(label,
                             Constraint.RelativeToParent((parent) => { return GetLabelXOffset(parent, textLabelWidth); }),
                             Constraint.RelativeToParent((parent) => { return GetLabelYOffset(parent, gridlineNumber, numLines); })
                );
            }
        }

        /// <summary>
        /// Maps a band index to its title from bottom to top. Index 4, and any index other than
        /// 0–3, returns the good title.
        /// </summary>
        string GetCategoryTitleByIndex(int index)
        {

            switch (index) {
                case 0:
                    return Localization.SignalQualityNoContact;
                case 1:
                    return Localization.SignalQualityActivity;
                case 2:
                    return Localization.SignalQualityPoor;
                case 3:
                    return Localization.SignalQualityQuestionable;
                case 4:
                default:
                    return Localization.SignalQualityGood;
            }
        }

        View GetLine()
        {
            return new BoxView
            {
               WidthRequest = 1,
               Color = StyleGuideBase.GreyButtonBackground
            };
        }

        double GetXPosition(RelativeLayout parent, int seconds)
        {
            var xPos = (double)(seconds * parent.Width) / _sessionEndSeconds;
            if ((int)xPos == 0) {
                xPos = -1;
            }

            return xPos;
        }

        double GetLineYOffset(View parent, int gridLineNumber, int totalLines)
        {
            var actualPlotHeight = parent.Height;

            var gridYScale = actualPlotHeight / (totalLines - 1);


            // Measured from the bottom, each line is a step above the last; line 0 at height 174
            // and 6 lines gives y 174, the bottom edge.
            return actualPlotHeight - (gridLineNumber * gridYScale);
        }

        double GetLabelXOffset(RelativeLayout parent, double textLabelWidth)
        {
            // The label's right edge lands 5 units left of the plot's left padding. For example, a
            // label 60 wide with parent X at 0 starts at the left padding minus 65.
            return (parent.X - textLabelWidth) - 5d + Plot.Y_AXIS_LABEL_PADDING_LEFT;
        }

        double GetLabelYOffset(RelativeLayout parent, int gridLineNumber, int totalLines)
        {
            var actualPlotHeight = parent.Height;

            var gridYScale = actualPlotHeight / (totalLines - 1);

            // Centres the label, whose height is a sixth of the plot height, midway between lines
            // gridLineNumber and gridLineNumber + 1. With height 174 and 6 lines the step is 34.8,
            // so label 0 has its top at 174 − 17.4 − 14.5 = 142.1 and its centre at 156.6, halfway
            // between the lines at 174 and 139.2.
            return (actualPlotHeight - (gridLineNumber * gridYScale) - (gridYScale * 0.5)) - ((actualPlotHeight / 6) / 2);
        }
    }
}
