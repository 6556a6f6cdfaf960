/*
 * Opens the system picker for any document type and returns its string result asynchronously.
 */
using Android.App;
using Android.Content;
using NeoBeat.DependencyServices;
using System.Threading.Tasks;
using Debug = System.Diagnostics.Debug;

namespace NeoBeat.Droid.DependencyService
{
    public class DocumentProvider : IDocumentProvider
    {
        public static int DOCUMENT_PROVIDER_REQUEST_CODE = 302;

        public async Task<string> PickDocument()
        {
            var intent = new Intent(Intent.ActionGetContent);
            intent.SetType("*/*");

            // A new TaskCompletionSource replaces any earlier one before the picker starts, and
            // the await below ends only when that source is completed.
            MainActivity.Instance.SAFPromise = new TaskCompletionSource<string>();
            // Android hands this request code back with the activity result, which lets that
            // result be matched to this request.
            MainActivity.Instance.StartActivityForResult(intent, DOCUMENT_PROVIDER_REQUEST_CODE);
            return await MainActivity.Instance.SAFPromise.Task;
        }
    }
}
