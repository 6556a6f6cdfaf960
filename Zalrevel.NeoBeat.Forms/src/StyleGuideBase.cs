/*
 * Holds the shared colours as public static fields that the page style classes read on each
 * access. The fields are not readonly, so assigning one changes what every later reader gets.
 */
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// The shared palette; the app's StyleGuide adds its own colours on top.
    /// </summary>
    public class StyleGuideBase
    {
        public static Color NeoBeatBlue = Color.FromHex("175EAB");
        public static Color NeoBeatDarkerBlue = Color.FromHex("124C8C");
        /// <summary>
        /// Color.FromHex puts alpha first in eight hex digits, so this and LGHGreenOpacity50 are
        /// translucent, while the six-digit colours are opaque.
        /// </summary>
        public static Color NeoBeatBlueOpacity10 = Color.FromHex("1A175EAB");
        public static Color DarkerBlue = Color.FromHex("0F4A87");
        public static Color DarkestBlue = Color.FromHex("0A2F57");
        public static Color LightGrayText = Color.FromHex("8F8F8F");
        public static Color DarkGreyText = Color.FromHex("4A4A4A");
        public static Color DarkerGrayText = Color.FromHex("333333");
        public static Color Gray = Color.FromHex("9B9B9B");
        public static Color LighterGray = Color.FromHex("E4E4E4");
        public static Color LightestGray = Color.FromHex("F5F5F5");
        public static Color CheckedGray = Color.FromHex("BDBDBD");
        public static Color GreyButtonBackground = Color.FromHex("EFEFEF");
        public static Color DarkBrownGray = Color.FromHex("5D5652");
        public static Color LGHGreenOpacity50 = Color.FromHex("804CAF50");
        public static Color DarkerGreen = Color.FromHex("2E7D32");
        public static Color HardRed = Color.FromHex("D0021B");
        public static Color DeletedColor = Color.FromHex("C0392B");
        public static Color Pink = Color.FromHex("F8BBD0");
    }
}
