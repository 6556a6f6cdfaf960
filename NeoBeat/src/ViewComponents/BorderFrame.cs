/*
 * A Frame with its shadow turned off and no padding around its content.
 */
using Xamarin.Forms;

namespace NeoBeat.ViewComponents
{
    public class BorderFrame : Frame
    {
        public BorderFrame()
        {
            HasShadow = false;
            Padding = 0;
        }
    }
}
