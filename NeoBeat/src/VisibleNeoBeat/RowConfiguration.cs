/*
 * Declares RowConfiguration, an empty class with a no-op constructor.
 */
using Xamarin.Forms;

namespace NeoBeat.VisibleNeoBeat {
    public class RowConfiguration
    {
        public RowConfiguration()
        {
            
        }
    }
}
