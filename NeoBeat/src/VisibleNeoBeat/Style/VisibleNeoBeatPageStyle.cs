/*
 * Static colours and sizes for the visible page; most forward to StyleGuideBase, plus the loading
 * overlay's own colour, label text size and margin.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat.Style
{
    public static class VisibleNeoBeatPageStyle
    {
        public static Color NeoBeatBlue => StyleGuideBase.NeoBeatBlue;
        public static Color WhiteColor => Color.White;
        public static Color ContentPageBackground => StyleGuideBase.LightestGray;
        public static Color LightGrayText => StyleGuideBase.LightGrayText;
        public static Color DarkGrayText => StyleGuideBase.DarkGreyText;
        public static Color LoadingOverlayBackgroundColor => Color.FromHex("#C066778e");
        public static double LoadingLabelTextSize => 20;
        public static Thickness LoadingLabelMargin => new Thickness(0, 0, 16, 0);
    }
}
