// Replacement for the PCLStorage package, the members NeoBeat calls, written from the callers:
// LocalStorage is the app's data folder (StandIn.AppData.Folder). Callers use System.IO's File and
// Path unqualified beside this namespace, so no type here is named File or Path.
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
	public enum CreationCollisionOption
	{
		/// <summary>An existing folder or file of that name is deleted (with its contents) and made anew.</summary>
		ReplaceExisting
	}

	public interface IFileSystem
	{
		IFolder LocalStorage { get; }
	}

	public interface IFolder
	{
		Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
		Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
	}

	public interface IFile
	{
		/// <summary>The file's full path.</summary>
		string Path { get; }
	}

	public static class FileSystem
	{
		public static IFileSystem Current { get; } = new DiskFileSystem();
	}

	class DiskFileSystem : IFileSystem
	{
		public IFolder LocalStorage => new DiskFolder(StandIn.AppData.Folder);
	}

	class DiskFolder : IFolder
	{
		readonly string _path;

		public DiskFolder(string path) { _path = path; }

		public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
		{
			var path = System.IO.Path.Combine(_path, desiredName);
			if (Directory.Exists(path)) Directory.Delete(path, true);
			Directory.CreateDirectory(path);
			return Task.FromResult<IFolder>(new DiskFolder(path));
		}

		public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
		{
			var path = System.IO.Path.Combine(_path, desiredName);
			using (new FileStream(path, FileMode.Create, FileAccess.Write)) { }
			return Task.FromResult<IFile>(new DiskFile(path));
		}
	}

	class DiskFile : IFile
	{
		public DiskFile(string path) { Path = path; }

		public string Path { get; }
	}
}
