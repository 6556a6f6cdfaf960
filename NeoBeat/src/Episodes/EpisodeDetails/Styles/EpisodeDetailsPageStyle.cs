/*
 * Holds colours, spacings and font sizes for the episode details page, with many values chosen by
 * App.IsPhone. Members declared with => read App.IsPhone on every access. Members declared with =
 * are static fields set once when the class is first used, so they keep whatever App.IsPhone was
 * at that moment.
 */
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Styles
{
  public static class EpisodeDetailsPageStyle
  {
    /// <summary>
    /// These aliases pass through to StyleGuideBase values.
    /// </summary>
    public static Color NeoBeatBlue => StyleGuideBase.NeoBeatBlue;
    public static Color Orange => StyleGuideBase.DeletedColor;
    public static Color WhiteColor => Color.White;
    public static Color ContentPageBackground => StyleGuideBase.LightestGray;
    public static Color LightGrayText => StyleGuideBase.LightGrayText;
    public static Color LighterGrayText => Color.FromHex("#d9d9d9");
    public static Color DarkGreyText => StyleGuideBase.DarkGreyText;
    public static Color DarkerGrayText => StyleGuideBase.DarkerGrayText;

    /// <summary>
    /// Color.FromHex reads eight digits as AARRGGBB, so alpha C0 (192/255) gives an overlay that is
    /// about 75% opaque.
    /// </summary>
    public static Color LoadingOverlayBackgroundColor => Color.FromHex("#C066778e");

    /// <summary>
    /// Thickness arguments run left, top, right, bottom, so only the right margin changes between
    /// phone (8) and tablet (32).
    /// </summary>
    public static Thickness ActionLabelMargin => new Thickness(0, 0, App.IsPhone ? 8 : 32, 0);
    public static Thickness IconMarginRight => new Thickness(0, 0, 8, 0);
    public static Thickness EpisodeTypeLabelMarginRight => new Thickness(0, 0, App.IsPhone ? 4 : 24, 0);
    public static Thickness EpisodeCheckboxContainerMargin => new Thickness(0, 0, 12, 0);
    public static Thickness LoadingLabelMargin => new Thickness(0, 0, 16, 0);
    /// <summary>
    /// The padding fields from here on are set once at static initialisation, not on each read.
    /// </summary>
    public static Thickness DetailsSectionPadding =
      (App.IsPhone) ? new Thickness(16, 16, 16, 16) : new Thickness(24, 16, 24, 16);

    public static Thickness ChartSectionPadding =
      (App.IsPhone) ? new Thickness(8, 8, 16, 8) : new Thickness(8, 8, 24, 8);

    public static Thickness TimeLineSectionPadding = new Thickness(0, 8, 0, 8);
    public static Thickness TimeLineChartPadding = (App.IsPhone) ? new Thickness(8, 8, 16, 8) : new Thickness(8, 8, 24, 8);

    public static Thickness EpisodeInfoSectionHorizontalPadding = (App.IsPhone) ? new Thickness(8, 0, 8, 0) : new Thickness(16, 0, 16, 0); 


    public static double ChartTitleMargin => (App.IsPhone) ? 8 : 24;
    public static double MediumFontSize => (App.IsPhone) ? 18 : 22;
    public static double MediumSmallFontSize => (App.IsPhone) ? 16 : 20;
    public static double SmallFontSize => (App.IsPhone) ? 14 : 18;
    public static double LoadingLabelTextSize => 20;
    /// <summary>
    /// Scales with the font: 18 × 4 = 72 on a phone, 22 × 8 = 176 otherwise.
    /// </summary>
    public static double EpisodeIdInputBoxWidth => MediumFontSize * (App.IsPhone ? 4 : 8);
    public static double SaveButtonHeight => 56;
    /// <summary>
    /// 36 on a phone, 44 otherwise.
    /// </summary>
    public static double ActionLabelWidth => MediumFontSize * 2;

    public static Thickness EpisodeIdContainerTopMargin = new Thickness(0, (App.IsPhone) ? 16 : 24, 0, 0);

  }
}
