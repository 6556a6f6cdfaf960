/*
 * Stores DbEpisode records in a SQLite file through one async connection and tracks which ones
 * still wait for upload. The constructor opens the connection and creates the table, and every
 * query and update then shares the connection held in _database. Episodes are ordered by
 * TimeStamp, and the IsUploaded flag is set by MarkEpisodeAsUploadedAsync and cleared by
 * UpdateNeoBeatAlias. Query results can also be broadcast through MessagingCenter, with _database
 * as sender and three fixed message names, so subscribers get episodes or counts once a query
 * finishes.
 */
using SQLite;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NeoBeat.Models.Db
{
    public class EpisodesDatabase
    {
        /// <summary>
        /// Reassigned by every Initialize call, so a connection returned earlier by GetConnection
        /// is not the one used afterwards.
        /// </summary>
        private SQLiteAsyncConnection _database;
        private string _dbPath;
        /// <summary>
        /// Each message name equals its field name through nameof, and Send and Subscribe must use
        /// the same string for a message to reach its handlers.
        /// </summary>
        private static string EpisodeRecentlyUploaded = nameof(EpisodeRecentlyUploaded);
        private static string NumberOfNotUploadedEpisodesMessageId = nameof(NumberOfNotUploadedEpisodesMessageId);
        private static string NumberOfNotUploadedEpisodesCountMessageId = nameof(NumberOfNotUploadedEpisodesCountMessageId);


        public EpisodesDatabase(string dbPath)
        {
            _dbPath = dbPath;
            Initialize(_dbPath);
        }

        /// <summary>
        /// Opens a new connection, blocks until the DbEpisode table exists, then logs how many rows
        /// it holds.
        /// </summary>
        private async Task Initialize(string dbPath)
        {
            _database = new SQLiteAsyncConnection(dbPath);

            _database.CreateTableAsync<DbEpisode>().Wait();

            var rowCount = await _database.Table<DbEpisode>().CountAsync();

            Zalrevel.BLE.Log.Info("db.initialized", new Dictionary<string, string>
            {
                ["row_count"] = rowCount.ToString(),
            });
        }

        /// <summary>
        /// Deleting by the episode's primary key before inserting makes a repeated insert replace
        /// the stored row instead of failing on a duplicate key; the caller blocks until both steps
        /// finish.
        /// </summary>
        public void InsertEpisode(DbEpisode episode)
        {
            _database.DeleteAsync(episode).Wait();
            _database.InsertAsync(episode).Wait();

            Zalrevel.BLE.Log.Debug("Inserted new Episode into sqlite.");
        }

        public Task<List<DbEpisode>> GetAllEpisodesAsync()
        {
            Zalrevel.BLE.Log.Debug("Getting allepisodes");
            return _database.Table<DbEpisode>().OrderBy(s => s.TimeStamp).ToListAsync();
        }

        public async Task<List<DbEpisode>> GetNotUploadedEpisodesAsync()
        {
            Zalrevel.BLE.Log.Debug("Getting not uploaded episodes");
            var list = await _database.Table<DbEpisode>().Where(s => s.IsUploaded == false).OrderBy(s => s.TimeStamp).ToListAsync();

            return list;
        }

        public async Task<int> GetNotUploadedEpisodesCountAsync()
        {
            Zalrevel.BLE.Log.Debug("Getting not uploaded episodes");
            // Counts by loading every not-uploaded row and taking the list length, so an empty
            // table gives 0.
            var list = await _database.Table<DbEpisode>().Where(s => s.IsUploaded == false).OrderBy(s => s.TimeStamp).ToListAsync();

            return list.Count();
        }

        public async Task<int> MarkEpisodeAsUploadedAsync(string episodeId)
        {
            Zalrevel.BLE.Log.Debug("Marking episode with id as uploaded");
            var episode = await _database.Table<DbEpisode>().Where(e => e.Id == episodeId).FirstOrDefaultAsync();

            episode.IsUploaded = true;

            // Returns the number of rows UpdateAsync changed.
            return await _database.UpdateAsync(episode);
        }

        /// <summary>
        /// Each matching episode gets the new alias and loses its uploaded flag, so it shows up
        /// again in the not-uploaded lists and counts; an unknown serial number changes nothing.
        /// </summary>
        public async Task UpdateNeoBeatAlias(string serialNumber, string alias)
        {
            Zalrevel.BLE.Log.Debug("Updated NeoBeat alias");
            var episodes = await _database.Table<DbEpisode>().Where(e => e.NeoBeatSerialNo == serialNumber).ToListAsync();

            foreach (var ep in episodes)
            {
                ep.NeoBeatAlias = alias;
                ep.IsUploaded = false;
                await _database.UpdateAsync(ep);
            }
        }

        public async Task<Dictionary<string, int>> GetNotUploadedEpisodesPerDeviceAsync()
        {
            Zalrevel.BLE.Log.Debug("Getting not uploaded episodes, grouped by device");
            // Example: pending rows from serials A, A and B give {A: 2, B: 1}; a device with
            // nothing pending is absent rather than 0.
            var list = await _database.Table<DbEpisode>().Where(e => e.IsUploaded == false).ToListAsync();
            var groupByDevice = list.GroupBy(e => e.NeoBeatSerialNo);
            return groupByDevice.ToDictionary(g => g.Key, g => g.Count());
        }

        public void DeleteEpisodeById(string id)
        {
            // Blocks until the matching rows are gone; an unknown id deletes nothing.
            _database.Table<DbEpisode>().Where(e => e.Id == id).DeleteAsync().Wait();
        }

        public async Task DeleteAll()
        {
            // Removes every row but keeps the table.
            await _database.ExecuteAsync("DELETE FROM DbEpisode");
        }

        /// <summary>
        /// Returns at once; the looked-up episode, or null if the id is absent, is sent to
        /// EpisodeRecentlyUploaded subscribers when the query completes.
        /// </summary>
        internal void GetRecentlyUploadedEpisodeAndPublish(string id)
        {
            GetEpisodeById(id).ContinueWith(episodeTask =>
            {
                MessagingCenter.Send(_database, EpisodeRecentlyUploaded, episodeTask.Result);
            });
        }

        internal void SubscribeToUploadedEpisode(Action<SQLiteAsyncConnection, DbEpisode> episodeUploaded)
        {
            MessagingCenter.Subscribe(_database, EpisodeRecentlyUploaded, episodeUploaded);
        }

        internal void ReadNumberOfNotUploadedEpisodesAndPublishResult()
        {
            GetNotUploadedEpisodesAsync().ContinueWith(episodesTask =>
             {
                 MessagingCenter.Send(_database, NumberOfNotUploadedEpisodesMessageId, episodesTask.Result);
             });
        }

        /// <summary>
        /// Subscribing before publishing gives the new handler the current list right away; in the
        /// other order the first message could be sent before the handler is registered.
        /// </summary>
        internal void SubscribeNumberOfNotUploadedEpisodes(Action<SQLiteAsyncConnection, List<DbEpisode>> episodesChanged)
        {
            MessagingCenter.Subscribe(_database, NumberOfNotUploadedEpisodesMessageId, episodesChanged);
            ReadNumberOfNotUploadedEpisodesAndPublishResult();
        }

        internal void ReadNumberOfNotUploadedEpisodesCountAndPublishResult()
        {
            GetNotUploadedEpisodesCountAsync().ContinueWith(countTask =>
            {
                MessagingCenter.Send(_database, NumberOfNotUploadedEpisodesCountMessageId, countTask.Result);
            });
        }

        /// <summary>
        /// Same subscribe-then-publish order as above, but delivers only the count.
        /// </summary>
        internal void SubscribeNumberOfNotUploadedEpisodesCount(Action<SQLiteAsyncConnection, int> numberChanged)
        {
            MessagingCenter.Subscribe(_database, NumberOfNotUploadedEpisodesCountMessageId, numberChanged);
            ReadNumberOfNotUploadedEpisodesCountAndPublishResult();
        }

        /// <summary>
        /// Opens a fresh connection to the same path and creates the table if it is missing.
        /// </summary>
        internal async Task Reload()
        {
            await Initialize(_dbPath);
        }

        internal async Task CloseAsync()
        {
            await _database.CloseAsync();

            Zalrevel.BLE.Log.Info("db.closed", new Dictionary<string, string>());
        }

        /// <summary>
        /// Loads every row just to test for zero.
        /// </summary>
        public async Task<bool> IsEmptyAsync()
        {
            var result = await GetAllEpisodesAsync();

            return result.Count() == 0;
        }

        public SQLiteAsyncConnection GetConnection()
        {
            return _database;
        }

        internal async Task<DbEpisode> GetEpisodeByTimestamp(uint timeStamp)
        {
            // Returns the first row with exactly this TimeStamp, or null when none matches.
            return await _database.Table<DbEpisode>().Where(e => e.TimeStamp == timeStamp).FirstOrDefaultAsync();
        }

        internal async Task<DbEpisode> GetEpisodeById(string id)
        {
            return await _database.Table<DbEpisode>().Where(e => e.Id == id).FirstOrDefaultAsync();
        }
    }
}
