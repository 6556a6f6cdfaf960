/*
 * Stacks a grey download glyph, a blue download glyph and a count badge in one grid cell, all
 * hidden at first. The public fields let the owner show whichever icon fits and show or hide the
 * badge.
 */
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Views;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    /// <summary>
    /// Download icon of a device row, grey when all episodes are read and blue when some are
    /// unread, with an orange count badge on top; all share one grid cell, like ConfigStatus.
    /// </summary>
    public class EpisodeStatus : Grid
    {
        public Label GreyDownloadEpisodesIcon;
        public Label BlueDownloadEpisodesIcon;
        public Badge OrangeCountBadge;

        public EpisodeStatus(double iconSize, bool isPhone)
        {
            GreyDownloadEpisodesIcon = GetFontIcon(iconSize, StyleGuideBase.LightGrayText);
            BlueDownloadEpisodesIcon = GetFontIcon(iconSize, StyleGuideBase.NeoBeatBlue);
            // With iconSize 20 the badge gets 24 and 16, and left and bottom margins of 35 each,
            // which shift it from the centre towards the upper right.
            OrangeCountBadge = new Badge(iconSize * 1.2, iconSize * 0.8)
            {
                BoxColor = StyleGuideBase.DeletedColor,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
                IsVisible = false,
                Margin = new Thickness(iconSize * 2 - 5, 0, 0, iconSize * 2 - 5)
            };

            // The grid draws later children over earlier ones, so the badge sits on top of both
            // icons.
            Children.Add(GreyDownloadEpisodesIcon);
            Children.Add(BlueDownloadEpisodesIcon);
            Children.Add(OrangeCountBadge);
        }

        private static Label GetFontIcon(double iconSize, Color color)
        {
            // Both icons use the same glyph and differ only in colour; being input transparent,
            // they let taps through to the row beneath.
            return new Label
            {
                FontSize = iconSize,
                FontFamily = Icon.DownloadTwo.FontName,
                Text = Icon.DownloadTwo.Symbol.ToString(),
                TextColor = color,
                IsVisible = false,
                InputTransparent = true,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
        }
    }
}
