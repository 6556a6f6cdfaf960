/*
 * Builds the path for a database file in a Library/Databases folder beside the personal folder,
 * and creates that folder when it is missing. Example: "app.db" gives
 * <personal>/../Library/Databases/app.db.
 */
using System;
using System.IO;
using NeoBeat.Models.Db;

namespace NeoBeat.Droid.DependencyService
{
    public class SqlliteFileHelper : ISqlliteFileHelper
    {
        public string GetLocalFilePath(string filename)
        {
            var docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var libFolder = Path.Combine(docsFolder, "..", "Library", "Databases");

            if (!Directory.Exists(libFolder))
            {
                Directory.CreateDirectory(libFolder);
            }

            return Path.Combine(libFolder, filename);
        }
    }
}
