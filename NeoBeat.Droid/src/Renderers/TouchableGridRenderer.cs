using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using NeoBeat.ViewComponents;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace NeoBeat.Droid.Renderers
{
    public class TouchableGridRenderer : VisualElementRenderer<TouchableGrid>, global::Android.Views.View.IOnClickListener
    {
        TouchableGrid _touchableLayout;

        public TouchableGridRenderer(Context context) : base(context)
        {

        }

        public void OnClick(global::Android.Views.View v)
        {
            if (_touchableLayout != null)
            {
                _touchableLayout.OnClick?.Invoke(_touchableLayout, null);
            }
        }


        protected override void OnElementChanged(ElementChangedEventArgs<TouchableGrid> e)
        {
            base.OnElementChanged(e);

            _touchableLayout = e.NewElement;
            Clickable = true;
            var typedValue = new TypedValue();
            MainActivity.Instance.Theme.ResolveAttribute(Android.Resource.Attribute.SelectableItemBackground, typedValue, true);
            // Unlike the stack layout, the ripple background is set once here, before any tap.
            SetBackgroundResource(typedValue.ResourceId);
            SetOnClickListener(this);
        }


    }
}
