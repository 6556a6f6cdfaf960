/*
 * Callback contract that shows or hides an activity indicator through one flag.
 */
namespace NeoBeat.Episodes
{
    public interface ILoadingVisibilityCallback
    {
        void ShowHideActivitiyIndicator(bool show);
    }
}
