/*
 * Extends StyleGuideBase with the app's static colors, parsed from hex RGB strings, for content
 * background, menu states, title bar, grid lines and the heart-rate chart.
 */
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;

namespace NeoBeat.Util
{
    public class StyleGuide : StyleGuideBase
    {
        public static Color ContentBackground = Color.FromHex("F5F5F5");

        public static Color MenuDeselected = Color.FromHex("8F8F8F");

        /// <summary>
        /// Same hex as TitleBarTopColor, but a separate field, so changing one leaves the other as
        /// it is.
        /// </summary>
        public static Color MenuSelected = Color.FromHex("175EAB");

        public static Color TitleBarTopColor = Color.FromHex("175EAB");

        public static Color GridLineColor = Color.FromHex("d9d9d9");
        public static Color ChartLineSubparQualityColor  = Color.FromHex("BCE4F7");
        public static Color HeartRateGridLines  = Color.FromHex("d9d9d9");
        public static Color BpmGraphColor  = Color.FromHex("4e99c9");
        public static Color BpmGraphUncertainColor  = Color.FromHex("81b6d7");
    }
}
