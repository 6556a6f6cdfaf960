using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms
{
    public static class ViewExtensions
    {
        /// <summary>
        /// Animates from one colour to another over <paramref name="length"/> ms, handing each step
        /// to <paramref name="callback"/>; completes with true when the animation was cancelled.
        /// </summary>
        public static Task<bool> ColorTo(this VisualElement self, Color fromColor, Color toColor, Action<Color> callback, uint length = 250, Easing easing = null)
        {
            Color Transform(double t) => Color.FromRgba(
                fromColor.R + t * (toColor.R - fromColor.R),
                fromColor.G + t * (toColor.G - fromColor.G),
                fromColor.B + t * (toColor.B - fromColor.B),
                fromColor.A + t * (toColor.A - fromColor.A));

            var completion = new TaskCompletionSource<bool>();
            self.Animate(nameof(ColorTo), Transform, callback, 16, length, easing ?? Easing.Linear, (color, cancelled) => completion.TrySetResult(cancelled));
            return completion.Task;
        }
    }
}
