/*
 * A Grid that only stores an OnClick handler; nothing here raises it.
 */
using System;
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class TouchableGrid : Grid
    {
        public EventHandler OnClick { get; set; }
    }
}
