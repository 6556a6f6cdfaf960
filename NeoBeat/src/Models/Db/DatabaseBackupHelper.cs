/*
 * Backs up every stored episode by serializing them to JSON in a temporary local folder,
 * encrypting that file with the user's password through AESFileCryptographyHelper, and handing the
 * encrypted file to the platform share sheet. Restore reverses this: it decrypts a chosen file
 * into the same temporary folder, deserializes the episode list and inserts only episodes whose Id
 * is not already stored, then starts uploading. Both methods share the "backup_tmp" folder, which
 * each run recreates with ReplaceExisting, so one run discards the other's temporary files.
 * Results reach the caller through IDecryptionSuccessCallback, and both read and write the
 * EpisodeDatabaseProvider singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NeoBeat;
using NeoBeat.AppResources;
using NeoBeat.Util;
using Newtonsoft.Json;
using PCLStorage;
using Xamarin.Forms;
using Xamarin.Essentials;
using Zalrevel.BLE;

namespace NeoBeat.Models.Db
{
    public class DatabaseBackupHelper
    {
        /// <summary>
        /// Resolved once, when the class is first used; in this class it only appears in log
        /// entries.
        /// </summary>
        public static readonly string DB_PATH = DependencyService.Get<ISqlliteFileHelper>().GetLocalFilePath(EpisodeDatabaseProvider.DB_FILE_NAME);

        public async Task BackupDatabaseAsync(string password, IDecryptionSuccessCallback callback)
        {
            Log.Info("db_backup.backup.initiated", new Dictionary<string, string> { { "db_file_path", DB_PATH } });
            // The steps before the try block are outside its catch, so an exception while reading
            // episodes or writing the temp file propagates to the caller.
            callback.IsBackingUp(true);

            var db = EpisodeDatabaseProvider.Database;
            var episodes = await db.GetAllEpisodesAsync();

            string json = JsonConvert.SerializeObject(episodes);

            // ReplaceExisting clears the folder, removing the encrypted file from any earlier
            // backup and the decrypted file from any earlier restore.
            var folder = await PCLStorage.FileSystem.Current.LocalStorage.CreateFolderAsync("backup_tmp", CreationCollisionOption.ReplaceExisting);
            var file = await folder.CreateFileAsync("db_tmp.json", CreationCollisionOption.ReplaceExisting);
            File.WriteAllText(file.Path, json);

            Log.Info("db_backup.restore.temp_file_created", new Dictionary<string, string> { { "temp_file_path", file.Path } });

            try
            {
                string path = file.Path;
                string namePrefix = "NEOB_BACKUP";
                string now = DateTime.Now.ToString("yyyy-MM-dd");
                string nowTime = DateTime.Now.ToString("HHmmss");
                string currentName = Path.GetFileNameWithoutExtension(path);
                // Date and time come from two separate DateTime.Now reads and give a name shaped
                // like NEOB_BACKUP_yyyy-MM-dd_HHmmss.
                string backupName = namePrefix + "_" + now + "_" + nowTime;

                // Replace swaps every occurrence of "db_tmp" in the full path, so
                // ".../backup_tmp/db_tmp.json" becomes
                // ".../backup_tmp/NEOB_BACKUP_<date>_<time>.json", keeping the folder and
                // extension.
                string newPath = path.Replace(currentName, backupName);

                // Argument order here is source, password, destination, while DecryptFile in the
                // restore method takes source, destination, password.
                string encryptedFilePath = AESFileCryptographyHelper.EncryptFile(
                    file.Path,
                    password,
                    newPath
                );

                // A null path counts as failure and is reported through OnError instead of
                // sharing.
                if (encryptedFilePath != null)
                {
                    // The busy state is cleared only on this path, before the share sheet opens.
                    callback.IsBackingUp(false);

                    var shareFileRequest = new ShareFileRequest
                    {
                        Title = "Share database backup",
                        File = new ShareFile(encryptedFilePath)
                    };

                    if (Device.RuntimePlatform == Device.iOS && Device.Idiom == TargetIdiom.Tablet)
                    {
                        // Gives the share popover on iOS tablets a zero-size anchor near the
                        // top-left corner.
                        shareFileRequest.PresentationSourceBounds = new System.Drawing.Rectangle(0, 20, 0, 0);
                    }

                    await Share.RequestAsync(shareFileRequest);
                }
                else
                {
                    callback.OnError(Localization.Error, Localization.DatabaseErrorMessage);
                    Log.Info("db_backup.backup.encrypted_file_path_is_empty");
                }

                Log.Info("db_backup.backup.db_connection_closed");
            }
            catch (Exception ex)
            {
                Log.Error("Db backup failed", ex, "DBBCKUP01");
                callback.OnError(Localization.Error, Localization.DatabaseErrorMessage);
            }
        }

        /// <summary>
        /// Imports episodes from an encrypted backup at path into the current database without
        /// overwriting any stored episode.
        /// </summary>
        public async Task RestoreDatabaseAsync(string password, string path, IDecryptionSuccessCallback callback)
        {
            try
            {
                Log.Info("db_backup.restore.initiated", new Dictionary<string, string> { { "db_path", DB_PATH } });

                var folder = await PCLStorage.FileSystem.Current.LocalStorage.CreateFolderAsync("backup_tmp", CreationCollisionOption.ReplaceExisting);
                // The decrypted output is written under the database file name, although its
                // contents are the JSON episode list.
                var tmpFile = await folder.CreateFileAsync(EpisodeDatabaseProvider.DB_FILE_NAME, CreationCollisionOption.ReplaceExisting);
                Log.Info("db_backup.restore.temp_file_created", new Dictionary<string, string> { { "temp_file_path", tmpFile.Path } });

                string decryptedFilePath = AESFileCryptographyHelper.DecryptFile(
                    path,
                    tmpFile.Path,
                    password
                );

                if (decryptedFilePath != null)
                {
                    Log.Info("db_backup.restore.decrypted_file_path", new Dictionary<string, string> { { "decrypted_file_path", decryptedFilePath } });

                    var json = File.ReadAllText(decryptedFilePath);
                    // If the file holds the JSON literal null, the list is null and the Count
                    // check below throws, which the general catch reports through OnError.
                    List<DbEpisode> importedEpisodes = JsonConvert.DeserializeObject<List<DbEpisode>>(json);

                    // An empty backup is reported as an error and leaves the database unchanged.
                    if (importedEpisodes.Count == 0)
                    {
                        callback.OnError(Localization.Error, Localization.DatabaseErrorMessage);
                        Log.Info("db_backup.restore.database_backup_file_empty", new Dictionary<string, string> { { "database_backup_entry_count", importedEpisodes.Count.ToString() } });
                        return;
                    }

                    // Fetch current db.
                    var currentDb = EpisodeDatabaseProvider.Database;

                    // Add all episodes that do not already exist in the current DB.
                    // Each is awaited, so all are stored before the success callback and the upload.
                    foreach (var ep in importedEpisodes)
                    {
                        // Add episode in DB only when it is not already present
                        // Additional checking on PC is to avoid any potential overwriting, in future.
                        if ((await currentDb.GetEpisodeById(ep.Id)) == null)
                        {
                            // An imported episode whose Id is already stored is skipped, so the
                            // stored copy keeps all its values, including IsUploaded.
                            currentDb.InsertEpisode(ep);
                        }
                    }

                    callback.OnPasswordCorrect();

                    // Start episode upload.
                    App.StartEpisodeUploadIfLoggedIn();
                }
                else
                {
                    callback.OnError(
                        Localization.Error,
                        Localization.DatabaseErrorMessage
                    );
                    Log.Info("db_backup.restore.decrypted_file_path_is_empty");
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // A CryptographicException is treated as a wrong password, so the user gets a
                // password prompt instead of the generic database error used for other exceptions.
                callback.OnPasswordIncorrect();
                Log.Error("db_backup.restore.decrypted_file_path_error", ex, "EK432");
            }
            catch (Exception ex)
            {
                callback.OnError(Localization.Error, Localization.DatabaseErrorMessage);
                Log.Error("db_backup.restore.decrypted_file_path_error", ex, "EK432");
            }
        }
    }
}
