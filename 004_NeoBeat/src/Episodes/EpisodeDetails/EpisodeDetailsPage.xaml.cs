using Xamarin.Forms;

namespace NeoBeat.Episodes.EpisodeDetails
{
    public partial class EpisodeDetailsPage : ContentPage, ILoadingVisibilityCallback
    {
    }
}
