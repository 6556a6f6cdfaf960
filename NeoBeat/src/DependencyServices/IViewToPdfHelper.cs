/*
 * Contract that asynchronously renders a Forms View with episode, timestamp and size, returning a
 * string.
 */
using NeoBeat.Models.Db;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace NeoBeat.DependencyServices
{
    public interface IViewToPdfHelper
    {
        Task<string> ConvertFormsToNativeAsync(View view, DbEpisode episode, string timeStamp, float width, float height);
    }
}
