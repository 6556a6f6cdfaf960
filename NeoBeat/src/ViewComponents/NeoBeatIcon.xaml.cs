/*
 * Builds a glyph-font icon from two labels stacked in one grid cell: the on-charger symbol, with a
 * red exclamation mark at three quarters of its size drawn over it. Callers reach both through the
 * public label fields.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace NeoBeat.ViewComponents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public class NeoBeatIcon : ContentView
    {
        public Label NeoOnChargerSymbol;
        public Label NeoInDfuModeSymbol;
        /// <summary>
        /// The constructors do not store their height here, so IconHeight reads 0 until its setter
        /// is used.
        /// </summary>
        private double _iconHeight;

        public double IconHeight
        {
            get => _iconHeight;
            set
            {
                _iconHeight = value;
                // Only the charger symbol is resized; the exclamation mark keeps the size it was
                // created with.
                NeoOnChargerSymbol.FontSize = value;
            }
        }

        public NeoBeatIcon()
        {
            CreateIcons();
        }

        public NeoBeatIcon(double iconHeight)
        {
            CreateIcons(iconHeight);
        }

        private void CreateIcons(double iconHeight = 24)
        {
            var grid = new Grid();

            NeoOnChargerSymbol = GetIcon(Icon.NeoBeatOnCharger, iconHeight);
            grid.Children.Add(NeoOnChargerSymbol, 0, 0);

            // With the default height of 24, the exclamation mark gets font size 18.
            NeoInDfuModeSymbol = GetIcon(Icon.ExclamationMark, iconHeight * 0.75);
            NeoInDfuModeSymbol.TextColor = Color.Red;

            grid.Children.Add(NeoInDfuModeSymbol, 0, 0);

            Content = grid;
        }

        private Label GetIcon(Icon icon, double iconHeight)
        {
            return new Label
            {
                Text = icon.Symbol.ToString(),
                FontFamily = icon.FontName,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = iconHeight,
            };
        }
    }
}
