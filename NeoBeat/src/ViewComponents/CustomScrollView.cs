/*
 * A ScrollView that exposes touch-down and touch-up events as empty delegates. Nothing in this
 * class raises them.
 */
using System;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class CustomScrollView : ScrollView
    {
        public EventHandler ScrollviewTouchDown = delegate { };

        public EventHandler ScrollviewTouchUp = delegate { };

        public CustomScrollView()
        {
        }
    }
}
