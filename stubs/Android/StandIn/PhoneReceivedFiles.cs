// Stand-in plumbing for the Android stand-in: a file picked at the host (a path on this machine)
// that lies outside the phone's shared storage is first put in the phone's Download folder, as if
// it had been sent to the phone, so the picker hands the app a file the phone can find.
using System.IO;

namespace StandIn
{
	public static partial class Phone
	{
		public static string Receive(string path)
		{
			var full = Path.GetFullPath(path);
			if (!File.Exists(full) || full.StartsWith(ExternalStorage + Path.DirectorySeparatorChar)) return full;
			var received = Path.Combine(Dir(ExternalStorage, "Download"), Path.GetFileName(full));
			File.Copy(full, received, true);
			return received;
		}
	}
}
