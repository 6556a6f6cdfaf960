/*
 * A Switch with an extra TintColor property, which this class never reads.
 */
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class CustomSwitch : Switch
    {
        public Color TintColor { get; set; }
    }
}
