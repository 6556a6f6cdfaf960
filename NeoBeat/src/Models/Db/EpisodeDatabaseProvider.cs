/*
 * Keeps one shared EpisodesDatabase, opened at the platform path for DB_FILE_NAME on the first
 * Database access. CloseDb closes it and clears the field, so the next access opens a new
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalrevel.BLE;
using NeoBeat;
using Xamarin.Forms;

namespace NeoBeat.Models.Db
{
    public static class EpisodeDatabaseProvider
    {
        static EpisodesDatabase database;
        public const string DB_FILE_NAME = "EpisodeSQLite.db3";

        public static EpisodesDatabase Database
        {
            get
            {
                if (database == null)
                {
                    var filePath = DependencyService.Get<ISqlliteFileHelper>().GetLocalFilePath(DB_FILE_NAME);

                    database = new EpisodesDatabase(filePath);

                    Log.Info("db.created", new Dictionary<string, string> { { "db_path", filePath } });
                }
                return database;
            }
        }

        public static async Task CloseDb()
        {
            if (database != null)
            {
                await database.CloseAsync();
                // Clearing the field after closing lets the getter reopen the database on demand.
                database = null;
            }
        }
    }
}
