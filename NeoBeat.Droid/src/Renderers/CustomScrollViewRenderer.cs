/*
 * Reports touch down and touch up on a CustomScrollView to its ScrollviewTouchDown and
 * ScrollviewTouchUp handlers. The renderer registers itself as its own touch listener when it is
 * built, and it keeps the element it is given in OnElementChanged so OnTouch can raise the events
 * on it. OnTouch returns false, so the touch is not consumed and the scroll view still scrolls.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Views;
using NeoBeat.ViewComponents;
using Xamarin.Forms.Platform.Android;

namespace NeoBeat.Droid.Renderers
{
    public class CustomScrollViewRenderer : ScrollViewRenderer, Android.Views.View.IOnTouchListener
    {
        private CustomScrollView _customScrollView;

        public CustomScrollViewRenderer(Context context) : base(context) =>
            SetOnTouchListener(this);

        protected override void OnElementChanged(VisualElementChangedEventArgs e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // Only a CustomScrollView is stored. Another element, or a null new element,
                // leaves the previous value in place.
                if (e.NewElement is CustomScrollView scrollView)
                {
                    _customScrollView = scrollView;
                }
            }
        }

        public bool OnTouch(global::Android.Views.View v, MotionEvent e)
        {
            // Only Down and Up raise events. Move and other actions pass through unreported.
            if (e.Action == MotionEventActions.Down)
            {
                _customScrollView.ScrollviewTouchDown?.Invoke(_customScrollView, null);
            }
            else if (e.Action == MotionEventActions.Up)
            {
                _customScrollView.ScrollviewTouchUp?.Invoke(_customScrollView, null);
            }

            return false;
        }
    }
}
