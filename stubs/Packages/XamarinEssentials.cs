// Replacement for Xamarin.Essentials' sharing (Share, ShareFileRequest, ShareMultipleFilesRequest,
// ShareFile), the members NeoBeat calls, written from the callers: the files and the title go to the
// host's share sheet (StandIn.HostUi.Share). Essentials' Android hooks (Platform) are in stubs/Android.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public class ShareFile
	{
		public ShareFile(string fullPath) { FullPath = fullPath; }

		internal string FullPath { get; }
	}

	public class ShareFileRequest
	{
		public string Title { get; set; }
		public ShareFile File { get; set; }
		/// <summary>Where an iPad anchors the share popover; no use on this machine.</summary>
		public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
	}

	public class ShareMultipleFilesRequest
	{
		public string Title { get; set; }
		public List<ShareFile> Files { get; set; }
		/// <summary>Where an iPad anchors the share popover; no use on this machine.</summary>
		public System.Drawing.Rectangle PresentationSourceBounds { get; set; }
	}

	public static class Share
	{
		public static Task RequestAsync(ShareFileRequest request) => Hand(request.Title, new[] { request.File });

		public static Task RequestAsync(ShareMultipleFilesRequest request) => Hand(request.Title, request.Files);

		/// <summary>Throws FileNotFoundException if a file is missing, as the share sheet cannot offer it.</summary>
		static Task Hand(string title, IEnumerable<ShareFile> files)
		{
			var paths = files.Select(f => f.FullPath).ToList();
			foreach (var path in paths)
				if (!System.IO.File.Exists(path)) throw new FileNotFoundException("The file to share does not exist.", path);
			StandIn.HostUi.Share(title, paths);
			return Task.CompletedTask;
		}
	}
}
