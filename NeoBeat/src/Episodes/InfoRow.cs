/*
 * Lays out a single-row grid with an icon glyph in a narrow left column and text in a wide right
 * column, both orange in the episode info style.
 */
using Zalrevel.NeoBeat.Forms;
using NeoBeat.Episodes.Style;
using Xamarin.Forms;

namespace NeoBeat.Episodes
{
    public class InfoRow : Grid
    {
        /// <summary>
        /// Public so callers can set or change the text after construction; the icon label is not
        /// exposed.
        /// </summary>
        public Label TextLabel;

        public InfoRow(Icon icon, string text = null)
        {
            VerticalOptions = LayoutOptions.StartAndExpand;
            Padding = EpisodesPageStyles.InfoWindowSectionMargin;
            // Star widths split the row 0.12 to 0.88 in proportion, so the icon column takes about
            // an eighth of the width.
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.12, GridUnitType.Star) });
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(0.88, GridUnitType.Star) });
            var label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                Margin = EpisodesPageStyles.InfoWindowMarginRight,
                TextColor = EpisodesPageStyles.Orange,
                FontSize = EpisodesPageStyles.InfoWindowContentFontSize,
                Text = icon.Symbol.ToString(),
                FontFamily = icon.FontName
            };

            TextLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = text,
                TextColor = EpisodesPageStyles.Orange,
                FontSize = EpisodesPageStyles.InfoWindowContentFontSize,
            };

            // Both labels sit in row 0, the icon in column 0 and the text in column 1.
            Children.Add(label, 0, 0);
            Children.Add(TextLabel, 1, 0);
        }
    }
}
