/*
 * Supplies the colours, sizes and spacings of the episode list and file transfer views as static
 * getters. Every colour except white and the overlay is read from StyleGuideBase on each access,
 * so a change to a palette field there shows up here.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.Episodes.Style
{
    /// <summary>
    /// Colours and sizes of the two episode pages; colours pass through StyleGuideBase.
    /// </summary>
    public static class EpisodesPageStyles
    {
        public static Color NeoBeatBlue => StyleGuideBase.NeoBeatBlue;
        public static Color WhiteColor => Color.White;
        public static Color ContentPageBackground => StyleGuideBase.LightestGray;
        public static Color LightGrayText => StyleGuideBase.LightGrayText;
        public static Color DarkGrayText => StyleGuideBase.DarkGreyText;
        /// <summary>
        /// Orange is the palette's DeletedColor, not a separate shade.
        /// </summary>
        public static Color Orange => StyleGuideBase.DeletedColor;
        /// <summary>
        /// Color.FromHex reads eight hex digits with alpha first, so this overlay is partly
        /// transparent and the page shows through it.
        /// </summary>
        public static Color LoadingOverlayBackgroundColor => Color.FromHex("#C066778e");

        /// <summary>
        /// The bar height, title font size and title padding equal the values TitleBar hard-codes,
        /// so the two stay alike only while both are edited together.
        /// </summary>
        public static double ColorTopBarHeight => 4;
        public static double TitleLabelFontSize => 20;
        public static double TitleActionlabelSize => 20;
        public static double TitleActionLabelWidth => 40;
        public static double RowFontSize => 14;
        public static double InfoWindowContentFontSize => 14;
        public static double LoadingLabelTextSize => 20;
        /// <summary>
        /// NeoBeatImageSize, NeoBeatLabelFontSize and the three firmware button sizes below repeat
        /// the values in NeoBeatConfigPageStyle.
        /// </summary>
        public static double NeoBeatImageSize => 40;
        public static double NeoBeatLabelFontSize => 14;
        public static double NeoBeatFirmwareButtonSpacing => 8;
        public static double NeoBeatFirmwareButtonNeoBeatIconSize => 24;
        public static double NeoBeatFirmwareButtonArrowIconSize => 16;
        public static double FileTransferWindowWidth => 300;
        public static float FileTransferWindowCornerRadius => 8f;
        public static double FileTransferTitleLabelSize => 18;
        public static double FileTransferProgressTextLabelSize => 14;

        /// <summary>
        /// A two-value Thickness is horizontal then vertical, here 16 left and right and 8 top and
        /// bottom; four values run left, top, right, bottom.
        /// </summary>
        public static Thickness TitleLabelContainerPadding => new Thickness(16, 8);
        public static Thickness TitleActionLabelMargin => new Thickness(0, 0, 8, 0);
        public static Thickness EpisodeGridHeaderPadding => new Thickness(16, 8);
        public static Thickness NeoBeatNameContainerMargin => new Thickness(8, 0, 0, 0);
        public static Thickness InfoWindowContainerMargin => new Thickness(0, 0, 0, 1);
        public static Thickness InfoWindowSectionMargin => new Thickness(16, 8);
        public static Thickness InfoWindowMarginRight => new Thickness(0, 0, 8, 0);
        public static Thickness LoadingLabelMargin => new Thickness(0, 0, 16, 0);
        public static Thickness FileTransferTitleLabelMargin => new Thickness(16, 16, 16, 8);
        public static Thickness FileTransferContainerMargin => new Thickness(16, 0);
        public static Thickness FileTransferProgressTextLabelMargin => new Thickness(16, 8);
        public static Thickness FileTransferCancelButtonMargin => new Thickness(0, 0, 0, 8);
    }
}
