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
                _tintColor = _customSwitch.TintColor.ToAndroid();
                // The handler is removed first so a reused renderer holds it once; the tint
                // colours are applied to the current state, and again on each checked change.
                Control.CheckedChange -= OnCheckedChange;
                Control.CheckedChange += OnCheckedChange;
                OnCheckedChange(Control, new CompoundButton.CheckedChangeEventArgs(Control.Checked));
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
            // The handler is removed before base disposal, while the control still exists; a
            // renderer that never made a control, or was disposed already, has none.
            if (Control != null)
                Control.CheckedChange -= OnCheckedChange;
            base.Dispose(disposing);
        }
    }
}
