/*
 * Makes a TouchableStackLayout clickable and forwards native clicks to its OnClick handler.
 * OnElementChanged stores the current element and registers this renderer as the click listener.
 * OnClick applies the theme's selectable background when the layout says it has a listener, and
 * then invokes the handler with the layout as sender.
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
    public class
        TouchableStackLayoutRenderer : VisualElementRenderer<TouchableStackLayout>, global::Android.Views.View.IOnClickListener
    {
        private TouchableStackLayout _touchableLayout;

        public TouchableStackLayoutRenderer(Context context) : base(context)
        {
        }

        public void OnClick(global::Android.Views.View v)
        {
            // The stored element is null after the renderer is detached, since OnElementChanged
            // stores e.NewElement. A click then does nothing.
            if (_touchableLayout != null)
            {
                if (_touchableLayout.HasOnClickListener)
                {
                    var typedValue = new TypedValue();
                    // Resolves the theme's SelectableItemBackground attribute to a resource id, so
                    // the layout gets the platform's press feedback drawable.
                    MainActivity.Instance.Theme.ResolveAttribute(Android.Resource.Attribute.SelectableItemBackground,
                        typedValue, true);
                    SetBackgroundResource(typedValue.ResourceId);
                }

                _touchableLayout.OnClick?.Invoke(_touchableLayout, null);
            }
        }


        protected override void OnElementChanged(ElementChangedEventArgs<TouchableStackLayout> e)
        {
            base.OnElementChanged(e);

            // Stores the new element even when it is null, and the null check in OnClick relies on
            // that.
            _touchableLayout = e.NewElement;
            Clickable = true;
            SetOnClickListener(this);
        }
    }
}
