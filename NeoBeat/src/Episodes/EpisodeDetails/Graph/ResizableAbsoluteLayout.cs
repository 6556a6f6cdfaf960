/*
 * Lets a caller force a redraw at a given width by calling OnSizeAllocated with the current
 * height, then invalidating measure and layout.
 */
using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails.Graph
{
  public class ResizableAbsoluteLayout : AbsoluteLayout
  {
    public ResizableAbsoluteLayout()
    {
    }

    public void ForceRedraw(double width)
    {
      BackgroundColor = Color.Green;
      OnSizeAllocated(width, Height);
      InvalidateMeasure();
      ForceLayout();
    }
  }
}
