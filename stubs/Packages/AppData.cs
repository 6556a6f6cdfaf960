// Stand-in plumbing (not the project's code): the app's private data folder on this machine, which
// the package replacements here (Plugin.Settings, PCLStorage, App Center's log) keep their files in.
using System;
using System.IO;

namespace StandIn
{
	public static class AppData
	{
		static string _folder;

		/// <summary>
		/// The app's data folder: what the host sets here, else the environment variable NEOBEAT_DATA,
		/// else Environment.SpecialFolder.LocalApplicationData. It is created when first read.
		/// </summary>
		public static string Folder
		{
			get
			{
				var folder = _folder;
				if (string.IsNullOrEmpty(folder)) folder = Environment.GetEnvironmentVariable("NEOBEAT_DATA");
				if (string.IsNullOrEmpty(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
				Directory.CreateDirectory(folder);
				return folder;
			}
			set { _folder = value; }
		}
	}
}
