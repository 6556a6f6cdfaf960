/*
 * Maps each of the four file types to its three-letter file extension; any other value yields
 * "unknown".
 */
namespace Zalrevel.NeoBeat.Files
{
	public static class FileExtensionResolver
	{
		public static string GetExtension(FileType fileType)
		{
			switch (fileType)
			{
				case FileType.Acceleration:
					return "nba";
				case FileType.ECG:
					return "nbe";
				case FileType.Event:
					return "nbt";
				case FileType.Parametrized:
					return "nbp";
			}

			return "unknown";
		}
	}
}
