/*
 * Holds the Learn page's colors and its navigation arrow sizes, each as a static read-only
 * property.
 */
using Xamarin.Forms;
using Zalrevel.NeoBeat.Forms;

namespace NeoBeat.LearnAbout.Style
{
	public static class LearnAboutPageStyle
	{
		public static Color NeoBeatBlue => StyleGuideBase.NeoBeatBlue;
		public static Color LightGrayText => StyleGuideBase.LightGrayText;

		public static Thickness NavigationArrowContainerPadding => new Thickness(8, 0, 0, 16);
		public static double NavigationArrowFontSize => 20;
		/// <summary>
		/// The arrow box is twice the glyph size, so 20 gives 40.
		/// </summary>
		public static double NavigationArrowSize => NavigationArrowFontSize * 2;
		public static double NavigationArrowSpacing => 8;
	}
}
