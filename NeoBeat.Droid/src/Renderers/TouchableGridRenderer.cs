/*
 * Gives a grid native tap handling: on element change the view is made clickable, gets the theme's
 * selectable background as touch feedback and registers itself as click listener, so each tap
 * reaches the element's OnClick handler.
 */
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
        TouchableGrid _touchableGrid;

        public TouchableGridRenderer(Context context) : base(context)
        {

        }

        public void OnClick(global::Android.Views.View v)
        {
            if (_touchableGrid != null)
            {
                // The grid is passed as sender with null event arguments; an unset handler is
                // skipped.
                _touchableGrid.OnClick?.Invoke(_touchableGrid, null);
            }
        }


        protected override void OnElementChanged(ElementChangedEventArgs<TouchableGrid> e)
        {
            base.OnElementChanged(e);

            // When the element is detached NewElement is null, so later clicks do nothing.
            _touchableGrid = e.NewElement;
            Clickable = true;
            var typedValue = new TypedValue();
            MainActivity.Instance.Theme.ResolveAttribute(Android.Resource.Attribute.SelectableItemBackground, typedValue, true);
            // Unlike the stack layout, the ripple background is set once here, before any tap.
            SetBackgroundResource(typedValue.ResourceId);
            SetOnClickListener(this);
        }


    }
}
