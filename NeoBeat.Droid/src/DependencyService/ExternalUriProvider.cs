/*
 * Turns a URI string into a path on the device's file system, or null when no step finds one.
 * getRealPath parses the string and GetDestinationPath tries these steps in order: a "raw:"
 * document id, the _data column of downloads content URIs built from the document id, a copy into
 * the public Downloads folder for one provider authority, and a recursive name search of external
 * storage. GetFileName supplies the name for the last two steps and uses GetPath when the provider
 * reports no MIME type. GenerateFileName picks a free name, creates the file, and refuses any
 * target outside its folder.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Database;
using Android.Net;
using Android.OS;
using Android.Provider;
using Java.IO;
using NeoBeat.DependencyServices;
using Environment = Android.OS.Environment;
using File = Java.IO.File;
using Uri = Android.Net.Uri;

namespace NeoBeat.Droid.DependencyService
{
    public class ExternalUriProvider : IExternalUriProvider
    {
        /// <summary>
        /// Name of the subfolder of the app cache directory that GetDocumentCacheDir returns, and
        /// where GetPath reserves files for downloads documents.
        /// </summary>
        private static String DOCUMENTS_DIR = "documents";
        /// <summary>
        /// Compared with a URI's authority in IsLocalStorageDocument. On a match, GetPath treats
        /// the document id itself as the path.
        /// </summary>
        private static String AUTHORITY = "com.zalrevel.NeoBeat.fileprovider";

        public string getRealPath(string path)
        {
            return GetDestinationPath(MainActivity.Instance, Uri.Parse(path));
        }

        /// <summary>
        /// Each step returns as soon as it yields a path, so the cheap lookups run before the copy
        /// and the device-wide search.
        /// </summary>
        private string GetDestinationPath(Context context, Uri uri)
        {
            // Stays null for URIs that are not document URIs. The raw check below skips a null id,
            // and the numeric parse further down fails on it and is caught.
            string documentId = null;
            try
            {
                documentId = DocumentsContract.GetDocumentId(uri);
            }
            catch (Exception e)
            {
                /* it may be url like this: content://downloads/public_downloads/1 */
            }

            // Example: the id "raw:/storage/emulated/0/Download/a.mp3" yields
            // "/storage/emulated/0/Download/a.mp3", because Substring(4) drops the four characters
            // of "raw:".
            if (documentId != null && documentId.StartsWith("raw:", StringComparison.InvariantCultureIgnoreCase))
            {
                return documentId.Substring(4);
            }

            try
            {
                string[] contentUriPrefixesToTry = new String[]
                {
                    "content://downloads/public_downloads",
                    "content://downloads/my_downloads",
                    "content://downloads/all_downloads"
                };

                foreach (string contentUriPrefix in contentUriPrefixesToTry)
                {
                    // An id that is not a plain number, such as "msf:12", makes the parse throw.
                    // The catch below then leaves the whole loop, not just this prefix, and so
                    // does any exception from the query.
                    var contentUri = ContentUris.WithAppendedId(Uri.Parse(contentUriPrefix), (long) Java.Lang.Long.ValueOf(documentId));

                    var destinationPath = GetDataColumn(context, contentUri, null, null);
                    if (destinationPath != null)
                    {
                        return destinationPath;
                    }
                }
            }
            catch (Exception)
            {
            }


            //if all else fails, try to copy the file from the source to the destination download path
            var fileName = GetFileName(MainActivity.Instance, uri);
            // Only URIs from this one authority are copied. Any other URI goes straight to the
            // name search.
            if ("com.google.android.apps.docs.storage.legacy".Equals(uri.Authority))
            {
                System.IO.Stream input = null;
                FileOutputStream output = null;
                string destinationPath = null;
                try
                {
                    input = MainActivity.Instance.ContentResolver.OpenInputStream(uri);
                    var downloadsFolder =
                        Environment.GetExternalStoragePublicDirectory(Environment.DirectoryDownloads).AbsolutePath;
                    // The file name comes from the provider, so a name holding "../" could point
                    // outside Downloads; GenerateFileName then gives null and the copy is skipped.
                    // A file already there keeps its name, and the copy gets a counter-prefixed one.
                    destinationPath = GenerateFileName(fileName, new File(downloadsFolder))?.AbsolutePath;
                    if (destinationPath != null)
                    {
                        output = new FileOutputStream(destinationPath);

                        // Copies in 8 KiB chunks until Read returns 0 at the end of the stream.
                        var buffer = new byte[8192];
                        int length;
                        while ((length = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, length);
                        }

                        // The finally block still runs before this return, so both streams are
                        // closed first.
                        return destinationPath;
                    }
                }
                catch (Exception e)
                {
                    // A copy that failed partway is removed, so the name search below cannot
                    // return it.
                    if (destinationPath != null)
                        System.IO.File.Delete(destinationPath);
                }
                finally
                {
                    // Closes whichever streams were opened, whether the copy finished, failed or
                    // returned early.
                    if (input != null)
                        input.Close();
                    if (output != null)
                        output.Close();
                }
            }

            // if no file name, no point doing the directory seek
            if (fileName == null)
            {
                // Without a name, FindFiles would have no pattern to search with.
                return null;
            }

            // Scans all of external storage recursively, which can be slow on a full device and
            // returns the first match in enumeration order. Folders the app may not read are
            // skipped.
            var directory = global::Android.OS.Environment.ExternalStorageDirectory;

            // search the whole device to see if the file is somewhere else we can find. Returning the first match
            var matchingPaths = FindFiles(directory.AbsolutePath, fileName);
            // FindFiles is lazy, so the walk descends only as far as needed to reach the first
            // match. GetFiles treats * and ? in the name as wildcards, which is why the EndsWith
            // and directory checks filter what comes back.
            foreach (var matchingPath in matchingPaths)
            {
                var file = new File(matchingPath);
                if (matchingPath.EndsWith(fileName) && !file.IsDirectory)
                {
                    return matchingPath;
                }
            }

            // Reached when every step fails. Callers must handle a null path.
            return null;
        }

        /// <summary>
        /// Reads the single _data column from the first row the query returns. It gives null when
        /// the provider returns no cursor or no rows. Exceptions reach the caller, such as a
        /// missing column from GetColumnIndexOrThrow, but the cursor is closed in the finally block
        /// either way.
        /// </summary>
        private string GetDataColumn(Context context, Uri uri, string selection, string[] selectionArgs)
        {
            var column = "_data";
            var projection = new string[] {column};
            ICursor cursor = null;
            try
            {
                cursor = context.ContentResolver.Query(uri, projection, selection, selectionArgs, null);
                if (cursor != null && cursor.MoveToFirst())
                {
                    var index = cursor.GetColumnIndexOrThrow(column);
                    return cursor.GetString(index);
                }
            }
            finally
            {
                if (cursor != null)
                    cursor.Close();
            }

            return null;
        }

        /// <summary>
        /// Gets a display name for the URI. With no MIME type from the provider, it uses the last
        /// component of GetPath's result, or failing that the text after the last '/' of the URI.
        /// Otherwise it reads the DisplayName column of the provider's first row.
        /// </summary>
        private string GetFileName(Context context, Uri uri)
        {
            var mimeType = context.ContentResolver.GetType(uri);
            string fileName = null;

            if (mimeType == null)
            {
                var filePathFallback = GetPath(context, uri);

                if (filePathFallback == null)
                {
                    fileName = GetName(uri.ToString());
                }
                else
                {
                    var file = new File(filePathFallback);
                    fileName = file.Name;
                }
            }
            else
            {
                var returnCursor = context.ContentResolver.Query(uri, null, null, null, null);
                if (returnCursor != null)
                {
                    // The index is -1 when the provider has no DisplayName column, and the name
                    // then stays null.
                    var nameIndex = returnCursor.GetColumnIndex(OpenableColumns.DisplayName);
                    if (nameIndex >= 0 && returnCursor.MoveToFirst())
                    {
                        fileName = returnCursor.GetString(nameIndex);
                    }
                    // The cursor is closed here whether or not a row was read.
                    returnCursor.Close();
                }
            }

            return fileName;
        }

        private string GetName(string filename)
        {
            if (filename == null)
            {
                return null;
            }

            var index = filename.LastIndexOf('/');
            return filename.Substring(index + 1);
        }


        /**
         * @param uri The Uri to check.
         * @return Whether the Uri authority is ExternalStorageProvider.
         */
        private bool IsExternalStorageDocument(Uri uri)
        {
            return "com.android.externalstorage.documents".Equals(uri.Authority);
        }

        /**
         * @param uri The Uri to check.
         * @return Whether the Uri authority is DownloadsProvider.
         */
        private bool IsDownloadsDocument(Uri uri)
        {
            return "com.android.providers.downloads.documents".Equals(uri.Authority);
        }

        /**
         * @param uri The Uri to check.
         * @return Whether the Uri authority is MediaProvider.
         */
        private bool IsMediaDocument(Uri uri)
        {
            return "com.android.providers.media.documents".Equals(uri.Authority);
        }


        /// <summary>
        /// Matches URIs whose authority equals AUTHORITY. GetPath checks this before the other
        /// providers.
        /// </summary>
        private bool IsLocalStorageDocument(Uri uri)
        {
            return AUTHORITY.Equals(uri.Authority);
        }

        /**
         * Get a file path from a Uri. This will get the the path for Storage Access
         * Framework Documents, as well as the _data field for the MediaStore and
         * other file-based ContentProviders.<br>
         * <br>
         * Callers should check whether the path is local before assuming it
         * represents a local file.
         *
         * @param context The context.
         * @param uri     The Uri to query.
         */
        private string GetPath(Context context, Uri uri)
        {
            // Document URIs are handled only from API level 19, the level this flag checks. Older
            // devices go to the scheme checks below.
            var isKitKat = (int) Build.VERSION.SdkInt >= 19;
            if (isKitKat && DocumentsContract.IsDocumentUri(context, uri)) // DocumentProvider
            {
                if (IsLocalStorageDocument(uri))
                {
                    // For this authority, the document id is returned unchanged as the path.
                    return DocumentsContract.GetDocumentId(uri);
                }
                else
                {
                    if (IsExternalStorageDocument(uri))
                    {
                        var docId = DocumentsContract.GetDocumentId(uri);
                        // Example: "primary:Music/a.mp3" splits into "primary" and "Music/a.mp3"
                        // and yields ExternalStorageDirectory + "/Music/a.mp3". Other volume names
                        // match no branch and end at the final return null.
                        var splits = docId.Split(':');
                        var type = splits[0];

                        if ("primary".Equals(type, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return Environment.ExternalStorageDirectory + "/" + splits[1];
                        }
                    }
                    else if (IsDownloadsDocument(uri))
                    {
                        var documentId = DocumentsContract.GetDocumentId(uri);

                        if (documentId != null && documentId.StartsWith("raw:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return documentId.Substring(4);
                        }

                        // Unlike the loop in GetDestinationPath, a Java exception from one query
                        // is caught inside the loop, so the next prefix is still tried.
                        string[] contentUriPrefixesToTry = new string[]
                        {
                            "content://downloads/public_downloads",
                            "content://downloads/my_downloads"
                        };

                        foreach (string contentUriPrefix in contentUriPrefixesToTry)
                        {
                            var contentUri = ContentUris.WithAppendedId(Uri.Parse(contentUriPrefix),
                                (long) Java.Lang.Long.ValueOf(documentId));
                            try
                            {
                                var path = GetDataColumn(context, contentUri, null, null);
                                if (path != null)
                                {
                                    return path;
                                }
                            }
                            catch (Java.Lang.Exception ex)
                            {
                            }
                        }


                        // GenerateFileName creates the file, so the path returned here names a
                        // newly created file in the cache documents folder. It is null when there
                        // is no name or the file cannot be created.
                        var fileName = GetFileName(context, uri);
                        var cacheDir = GetDocumentCacheDir(context);
                        var file = GenerateFileName(fileName, cacheDir);
                        string destinationPath = null;
                        if (file != null)
                        {
                            destinationPath = file.AbsolutePath;
                        }

                        return destinationPath;
                    }
                    else if (IsMediaDocument(uri))
                    {
                        // Example: "audio:42" selects the audio external content URI and queries
                        // _id = "42" for its _data column.
                        var docId = DocumentsContract.GetDocumentId(uri);
                        var split = docId.Split(':');
                        var type = split[0];
                        Uri contentUri = null;
                        if ("image".Equals(type))
                        {
                            contentUri = MediaStore.Images.Media.ExternalContentUri;
                        }
                        else if ("video".Equals(type))
                        {
                            contentUri = MediaStore.Video.Media.ExternalContentUri;
                        }
                        else if ("audio".Equals(type))
                        {
                            contentUri = MediaStore.Audio.Media.ExternalContentUri;
                        }

                        string selection = "_id=?";
                        string[] selectionArgs = new string[]
                        {
                            split[1]
                        };
                        return GetDataColumn(context, contentUri, selection, selectionArgs);
                    }
                }
            }
            else if ("content".Equals(uri.Scheme, StringComparison.InvariantCultureIgnoreCase))
            {
                // Return the remote address
                if (IsGooglePhotosUri(uri))
                    return uri.LastPathSegment;

                // Content URIs from other providers are resolved through their own _data column.
                return GetDataColumn(context, uri, null, null);
            }
            else if ("file".Equals(uri.Scheme, StringComparison.InvariantCultureIgnoreCase))
            {
                // File URIs already carry the path.
                return uri.Path;
            }

            return null;
        }


        /**
         * @param uri The Uri to check.
         * @return Whether the Uri authority is Google Photos.
         */
        private bool IsGooglePhotosUri(Uri uri)
        {
            return "com.google.android.apps.photos.content".Equals(uri.Authority);
        }

        /// <summary>
        /// Returns a newly created file in the directory, or null for a null name, a target outside
        /// the directory, a failed create or an IOException. Example: if "song.mp3" exists, the
        /// loop tries "(1)song.mp3", then "(2)song.mp3", and so on until it finds an unused name.
        /// </summary>
        private File GenerateFileName(string name, File directory)
        {
            if (name == null)
            {
                return null;
            }

            var file = new File(directory, name);

            if (file.Exists())
            {
                var fileName = name;
                string extension = "";
                var dotIndex = name.LastIndexOf('.');
                // dotIndex > 0 keeps names that start with a dot, such as ".hidden", whole, so
                // they become "(1).hidden".
                if (dotIndex > 0)
                {
                    fileName = name.Substring(0, dotIndex);
                    extension = name.Substring(dotIndex);
                }

                var index = 0;

                while (file.Exists())
                {
                    index++;
                    name = "(" + index + ")" + fileName + extension;
                    file = new File(directory, name);
                }
            }

            try
            {
                // CreateNewFile returns false when the name was taken after the Exists check, and
                // that case also returns null.
                if (!IsInsideDirectory(directory.AbsolutePath, file.AbsolutePath) || !file.CreateNewFile())
                {
                    return null;
                }
            }
            catch (IOException e)
            {
                return null;
            }

            return file;
        }

        private static bool IsInsideDirectory(string directory, string path)
        {
            // The trailing separator stops a sibling folder from passing. With a directory of
            // "/a/b", the path "/a/bc/x" fails and "/a/b/x" passes. GetFullPath resolves ".."
            // segments before the ordinal, case-sensitive comparison.
            var basePath = System.IO.Path.GetFullPath(directory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// The files matching the name in the directory and, recursively, in its folders. A folder
        /// that cannot be read is skipped.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> FindFiles(string directory, string fileName)
        {
            try
            {
                var files = System.IO.Directory.GetFiles(directory, fileName);
                var folders = System.IO.Directory.GetDirectories(directory);
                // Concat and SelectMany are deferred, so subfolders are searched only as the
                // caller enumerates. The catch covers only the two eager calls at this level, and
                // each recursive call has its own catch for its folder.
                return files.Concat(folders.SelectMany(folder => FindFiles(folder, fileName)));
            }
            catch (UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Creates cache/documents when it is absent, then returns that directory either way.
        /// </summary>
        private File GetDocumentCacheDir(Context context)
        {
            File dir = new File(context.CacheDir, DOCUMENTS_DIR);
            if (!dir.Exists())
            {
                dir.Mkdirs();
            }

            return dir;
        }
    }
}
