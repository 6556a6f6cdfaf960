/*
 * A StackLayout holding an OnClick handler and a listener flag defaulting to true.
 */
using System;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class TouchableStackLayout : StackLayout
    {
        public EventHandler OnClick { get; set; }
        public bool HasOnClickListener = true;
    }
}
