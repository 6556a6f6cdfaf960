/*
 * Draws a round checkbox from two icon-font labels that both fill the same AbsoluteLayout: a white
 * circle glyph underneath and a colored check-circle glyph on top. Only the top label's visibility
 * changes, so it alone shows the checked state. The class handles no taps; the state changes only
 * through the Checked property, which keeps the field and the label in step.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class CircleCheckbox : AbsoluteLayout
    {
        public Label CheckLabel;
        public Label CircleLabel;

        private bool _isChecked = false;

        private static readonly string CheckedSymbol = Icon.CheckCircle.Symbol.ToString();
        private static readonly string CheckedFontFamily = Icon.CheckCircle.FontName;

        private static readonly string CircleSymbol = Icon.Circle.Symbol.ToString();
        private static readonly string CircleFontFamily = Icon.Circle.FontName;

        public CircleCheckbox(double size, Color checkColor, bool isChecked)
        {
            Padding = 0;
            BackgroundColor = Color.Transparent;

            _isChecked = isChecked;

            // On phones the check glyph is size/1.5 and the circle is size/2, so the check draws
            // larger. Example: size 30 gives 20 and 15. On other devices both use 30.
            CheckLabel = new Label()
            {
                Text = CheckedSymbol,
                FontSize = App.IsPhone ? size / 1.5 : size,
                TextColor = checkColor,
                FontFamily = CheckedFontFamily,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = _isChecked
            };

            // Proportional bounds (0,0,1,1) with all flags set stretch the label over the whole
            // layout, so both glyphs stay centered over each other.
            AbsoluteLayout.SetLayoutBounds(CheckLabel, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(CheckLabel, AbsoluteLayoutFlags.All);

            CircleLabel = new Label()
            {
                Text = CircleSymbol,
                FontSize = App.IsPhone ? size / 2 : size,
                TextColor = Color.White,
                FontFamily = CircleFontFamily,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            AbsoluteLayout.SetLayoutBounds(CircleLabel, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(CircleLabel, AbsoluteLayoutFlags.All);
            
            // Children added later draw on top, so the check must come after the circle to cover
            // it.
            Children.Add(CircleLabel);
            Children.Add(CheckLabel);
        }

        public bool Checked
        {
            get { return _isChecked; }
            // Setting the value only toggles the label's visibility. No event is raised.
            set
            {
                CheckLabel.IsVisible = value;
                _isChecked = value;
            }
        }

    }
}
