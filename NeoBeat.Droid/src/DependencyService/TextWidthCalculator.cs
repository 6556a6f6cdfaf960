/*
 * Estimates the size text will take on screen, using the bounds a TextView's paint measures at the
 * given font size. The pixel measure is divided by the system scaled density, and a fixed margin
 * of _sizeBuffer is added. Both methods build a fresh TextView on each call.
 */
using Android.Content.Res;
using Android.Graphics;
using Android.Widget;
using NeoBeat.DependencyServices;

namespace NeoBeat.Droid.DependencyService
{
    public class TextWidthCalculator : ITextWidthCalculator
    {
        private double _sizeBuffer = 6;

        public double CalculateHeight(string text, float fontSize)
        {
            var bounds = new Rect();
            TextView textView = new TextView(MainActivity.Instance)
            {
                TextSize = fontSize
            };
            textView.Paint.GetTextBounds(text, 0, text.Length, bounds);
            var heightPx = bounds.Height();

            // Example: a height of 45 px at a scaled density of 3 gives 45 / 3 + 6 = 21. Empty
            // text has empty bounds and gives just the 6 margin.
            return heightPx / Resources.System.DisplayMetrics.ScaledDensity + _sizeBuffer;
        }

        public double CalculateWidth(string text, float fontSize)
        {
            var bounds = new Rect();
            TextView textView = new TextView(MainActivity.Instance)
            {
                TextSize = fontSize
            };
            textView.Paint.GetTextBounds(text, 0, text.Length, bounds);
            var widthPx = bounds.Width();

            // The integer pixel width is divided by the float density, so the result keeps
            // fractions. For example, 100 px / 3 + 6 is about 39.33.
            return widthPx / Resources.System.DisplayMetrics.ScaledDensity + _sizeBuffer;
        }
    }
}
