using Android.Content;
using Android.Graphics;
using Android.Widget;
using AndroidX.Core.Content;
using NeoBeat.ViewComponents;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

namespace NeoBeat.Droid.Renderers
{
    public class CustomSwitchRenderer : SwitchRenderer
    {
        private CustomSwitch _customSwitch;
        private Android.Graphics.Color _tintColor;

        public CustomSwitchRenderer(Context context) : base(context)
        {
            // Disabling AutoPackage stops the base renderer from packaging child renderers, which
            // a switch does not have.
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Switch> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                return;
            }

            if(e.NewElement is CustomSwitch)
            {
                _customSwitch = (CustomSwitch)e.NewElement;
                var color = _customSwitch.TintColor;
                _tintColor = color.ToAndroid();
                // Tint colours are applied only on a checked change, so the switch shows its
                // default colours until the first toggle.
                Control.CheckedChange += OnCheckedChange;
            }
        }

        private void OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Multiply filters darken the drawables. The light grey thumb and the black track mark
            // the off state.
            Control.ThumbDrawable.SetColorFilter(e.IsChecked ? _tintColor : new Android.Graphics.Color(242, 242, 242) , PorterDuff.Mode.Multiply);
            Control.TrackDrawable.SetColorFilter(e.IsChecked ? _tintColor : Color.Black, PorterDuff.Mode.Multiply);

            if(_customSwitch != null)
            {
                // Writes the native state back so the Forms element stays in sync with the native
                // control.
                _customSwitch.IsToggled = e.IsChecked;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The handler is removed before base disposal, while the control still exists.
            Control.CheckedChange -= OnCheckedChange;
            base.Dispose(disposing);
        }
    }
}
