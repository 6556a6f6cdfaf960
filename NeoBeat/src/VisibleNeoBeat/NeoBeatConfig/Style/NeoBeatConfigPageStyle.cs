/*
 * Groups the colours, font sizes and margins of the configuration, factory test and firmware
 * upgrade views as static getters. Colours other than white and the two overlays are fetched from
 * StyleGuideBase each time they are read.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.Style
{
    /// <summary>
    /// Colours and sizes of the configuration, factory test and firmware upgrade views; colours
    /// pass through StyleGuideBase.
    /// </summary>
    public static class NeoBeatConfigPageStyle
    {
        public static Color NeoBeatBlue => StyleGuideBase.NeoBeatBlue;
        public static Color WhiteColor => Color.White;
        /// <summary>
        /// Color.FromHex reads eight digits with alpha first, so this white, like the loading
        /// overlay below, lets the content show through.
        /// </summary>
        public static Color WhiteOverlayColor => Color.FromHex("#C0FFFFFF");
        public static Color ContentPageBackground => StyleGuideBase.LightestGray;
        public static Color LightGrayText => StyleGuideBase.LightGrayText;
        public static Color DarkGrayText => StyleGuideBase.DarkGreyText;
        /// <summary>
        /// Redish is the palette's HardRed, distinct from the DeletedColor that the episode views
        /// call Orange.
        /// </summary>
        public static Color Redish => StyleGuideBase.HardRed;
        public static Color LoadingOverlayBackgroundColor => Color.FromHex("#C066778e");

        public static double ArrowIconWidth => 24;
        public static double DropDownIconWidth => 24;
        public static double FactoryTestModeWaitingLabelFontSize => 20;
        public static double FirmwareUpgradeSubTitleFontSize => 14;
        public static double FirmwareUpgradeTitleLabelSize => 18;
        public static double FirmwareUpgradeWindowWidth => 300;
        public static float FirmwareUpgradeWindowCornerRadius => 8f;
        public static double NeoBeatConfigContainerHeight => 48;
        /// <summary>
        /// Both spacings are zero, so rows touch unless margins or separators are added.
        /// </summary>
        public static double NeoBeatConfigContainerSpacing => 0;
        public static double NeoBeatConfigGridRowSpacing => 0;
        /// <summary>
        /// These firmware button sizes, NeoBeatImageSize and NeoBeatLabelFontSize duplicate
        /// EpisodesPageStyles, so a change here does not reach the episode pages.
        /// </summary>
        public static double NeoBeatFirmwareButtonArrowIconSize => 16;
        public static double NeoBeatFirmwareButtonNeoBeatIconSize => 24;
        public static double NeoBeatFirmwareButtonSpacing => 8;
        public static double NeoBeatFirmwareButtonTextSize => 14;
        public static double NeoBeatImageSize => 40;
        public static double NeoBeatLabelFontSize => 14;
        public static double NeoBeatSectionTitleFontSize => 18;
        public static double NeoBeatSubLabelFontSize => 12;
        public static double PasswordButtonWidth => 100;
        public static double SaveButtonHeight => 48;
        /// <summary>
        /// SeparatorHeight and SeparatorMargin equal SettingsPageStyle's SeparatorHeight and
        /// SeparatorHorizontalMargin.
        /// </summary>
        public static double SeparatorHeight => 1;

        public static Thickness EditIconMargin => new Thickness(8, 0, 0, 0);
        public static Thickness FactoryTestModeSwitchMargin => new Thickness(0, 0, 16, 0);
        public static Thickness FactoryTestModeContainerMargin => new Thickness(0, 8);
        public static Thickness FactoryTestModeWaitingLabelMargin => new Thickness(0, 0, 16, 0);
        /// <summary>
        /// 8 left and right, 4 above and below.
        /// </summary>
        public static Thickness FirmwareUpgradeTitleMarginLabel => new Thickness(8, 4);
        public static Thickness NeoBeatAdvancedSectionContainerPadding => new Thickness(2);
        public static Thickness NeoBeatConfigContainerPadding => new Thickness(16, 0);
        public static Thickness NeoBeatConfigTitleContainerPadding => new Thickness(16, 8);
        public static Thickness NeoBeatImageMargin => new Thickness(0, 0, 16, 0);
        public static Thickness NeoBeatSectionTitleMargin => new Thickness(16, 12);
        /// <summary>
        /// A single value applies 16 to all four sides.
        /// </summary>
        public static Thickness PasswordInputBoxContainerPadding => new Thickness(16);
        public static Thickness SeparatorMargin => new Thickness(16, 0);
    }
}
