/*
 * Renders a Xamarin.Forms view to a one-page PDF on external storage and returns the file's path.
 * ConvertFormsToNativeAsync creates the native renderer and lays out both the Forms view and the
 * native view at the requested size. SaveDocumentToPdf then measures the native view at exactly
 * that size, draws it onto a page of the same dimensions, and writes the PDF. The file is named
 * "NEOB" plus the timestamp and goes in the folder named by FileShareHelper.FileFolderName.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics.Pdf;
using Android.OS;
using Android.Views;
using NeoBeat.DependencyServices;
using NeoBeat.Episodes;
using NeoBeat.Models.Db;
using Environment = Android.OS.Environment;
using File = Java.IO.File;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Context = Android.Content.Context;
using PdfDocument = Android.Graphics.Pdf.PdfDocument;

namespace NeoBeat.Droid.DependencyService
{
    public class ViewToPdfHelper : IViewToPdfHelper
    {
        /// <summary>
        /// MAKE SURE THAT ALL NON RELEVANT THINGS ARE INVISIBLE
        /// </summary>
        public async Task<string> ConvertFormsToNativeAsync(Xamarin.Forms.View view, DbEpisode episode, string timeStamp, float width, float height)
        {
            // The float sizes are truncated to whole pixels when cast to int, so 300.7 becomes
            // 300.
            var bounds = new Rectangle(0, 0, width, height);
            var renderer = Platform.CreateRendererWithContext(view, MainActivity.Instance);
            var visualView = renderer.View;

            renderer.Tracker.UpdateLayout();
            
            var layoutParams = new ViewGroup.LayoutParams((int)bounds.Width, (int)bounds.Height);
            visualView.LayoutParameters = layoutParams;
            // Both layouts are needed: the Forms view positions its children, and the native view
            // gets the bounds that SaveDocumentToPdf reads back as Width and Height.
            view.Layout(bounds);
            visualView.Layout(0, 0, (int)bounds.Width, (int)bounds.Height);
            
            return await SaveDocumentToPdf(visualView, episode, timeStamp);
        }

        public async Task<string> SaveDocumentToPdf(Android.Views.View view, DbEpisode episode, string timestamp)
        {
            var context = Android.App.Application.Context;

            // Get the view's current width and height
            var viewWidth = view.Width;
            // A view that was never laid out has a size of 0, so the page would have no area.
            var viewHeight = view.Height;

            // Specify width and height with MeasureSpec
            var viewWidthSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(viewWidth, MeasureSpecMode.Exactly);
            var viewHeightSpec = Android.Views.View.MeasureSpec.MakeMeasureSpec(viewHeight, MeasureSpecMode.Exactly);

            // Measure the view
            view.Measure(viewWidthSpec, viewHeightSpec);

            // Move the view to top left
            view.Layout(0, 0, viewWidth, viewHeight);


            // Example: timestamp "123" gives "NEOB123.pdf". With a null folder name, dirName is
            // "/" and the file goes in the root of external storage.
            var filename = "NEOB" + timestamp;
            var pdfFileName = filename + ".pdf";
            var dirName = (FileShareHelper.FileFolderName ?? "") + "/";

            var dir = new File(Environment.ExternalStorageDirectory, dirName);
            File file;
            if (dir.Exists())
            {
                file = new File(Environment.ExternalStorageDirectory, dirName + pdfFileName);
                // The old file is deleted first because the FileMode.CreateNew below throws when
                // the file already exists.
                file.Delete();
            }
            else if (dir.Mkdir())
            {
                file = new File(Environment.ExternalStorageDirectory, dirName + pdfFileName);
                file.Delete();
            }
            else if (dir.Mkdirs())
            {
                file = new File(Environment.ExternalStorageDirectory, dirName + pdfFileName);
                file.Delete();
            }
            else
            {
                // Reached when the folder can be neither found nor created. The path is still
                // returned for the attempt to write below.
                file = new File(Environment.ExternalStorageDirectory, dirName + pdfFileName);
            }

            var document = new PdfDocument();

            // The page is exactly the view's size, so each view pixel maps to one page unit,
            // numbered page 1.
            var pageInfo = new PdfDocument.PageInfo.Builder(viewWidth, viewHeight, 1).Create();
            var page = document.StartPage(pageInfo);

            // Drawing must happen between StartPage and FinishPage.
            view.Draw(page.Canvas);

            document.FinishPage(page);

            try
            {
                using (var stream = new FileStream(file.AbsolutePath, FileMode.CreateNew))
                {
                    document.WriteTo(stream);
                    stream.Flush();
                }
            }
            finally
            {
                // Closing the document in finally releases it even when the file cannot be created
                // or written.
                document.Close();
            }

            return file.AbsolutePath;
        }
    }
}
