/*
 * Holds the settings page's colours, font sizes and spacings as static getters, with every colour
 * other than white read from StyleGuideBase on each access.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.Settings.Style
{
    /// <summary>
    /// Colours and sizes of the settings page and its login button; colours pass through
    /// StyleGuideBase.
    /// </summary>
    public static class SettingsPageStyle
    {
        public static Color NeoBeatBlue => StyleGuideBase.NeoBeatBlue;
        public static Color WhiteColor => Color.White;
        public static Color ContentPageBackground => StyleGuideBase.LightestGray;
        public static Color LightGrayText => StyleGuideBase.LightGrayText;
        public static Color DarkGrayText => StyleGuideBase.DarkGreyText;

        public static double NeoBeatRowFontSize => 14;
        public static double NeoBeatSectionTitleFontSize => 18;
        public static double SeparatorHeight => 1;
        /// <summary>
        /// 48 is also NeoBeatConfigPageStyle's SaveButtonHeight, so the login and save buttons
        /// match in height.
        /// </summary>
        public static double LoginButtonHeight => 48;
        public static double LoginButtonIconFontSize => 24;
        public static double LoginButtonTextFontSize => 14;

        /// <summary>
        /// Four values run left, top, right, bottom: 8 on the left, 12 above and below, and nothing
        /// on the right.
        /// </summary>
        public static Thickness ExportImportIconsMargin => new Thickness(8, 12, 0, 12);
        public static Thickness SeparatorHorizontalMargin => new Thickness(16, 0);
        public static Thickness SettingsRowHorizontalPadding => new Thickness(16, 0);
        public static Thickness SettingsRowVerticalMargin => new Thickness(0, 12);
        public static Thickness LoginButtonIconMargin => new Thickness(0, 0, 8, 0);
        public static Thickness LoginButtonPadding => new Thickness(16, 8);
    }
}
