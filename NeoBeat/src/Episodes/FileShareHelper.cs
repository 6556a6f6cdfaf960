/*
 * Exports a list of stored episodes as files and opens the platform share sheet for them. In
 * simple mode each episode becomes a single spreadsheet written straight to the export folder.
 * Otherwise each episode becomes a zip built in memory. The zip holds the spreadsheet, a CSV
 * (advanced mode only), the acceleration, ECG and parameter data decoded from base64, and a text
 * listing of the event data. Every file goes into one shared folder, whose names come from the
 * episode timestamp and serial number. DeleteStoredFiles empties that folder separately.
 */
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Files.EventData;
using NeoBeat.Episodes.EpisodeDetails;
using NeoBeat.Models.Db;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace NeoBeat.Episodes
{
    public class FileShareHelper
    {
        public const string FileNamePrefix = "NEOB";
        public const string DateFormat = "yyyy-MM-dd";
        public const string TimeFormat = "HHmmss";
        private const string DateTimeFormat = "yyyy-MM-dd HH\\:mm\\:ss";

        /// <summary>
        /// CreateAndShareZipFile writes every output file here and DeleteStoredFiles empties it, so
        /// files from earlier exports stay until that call.
        /// </summary>
        public static readonly string FileFolderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NEOB_COMP");

        private readonly List<DbEpisode> _episodes;

        private readonly ILoadingVisibilityCallback _callback;

        /// <summary>
        /// Each entry of the episode list yields one shared file, either a spreadsheet or a zip;
        /// the callback is used only to hide the loading indicator once all files are written.
        /// </summary>
        public FileShareHelper(List<DbEpisode> episodes, ILoadingVisibilityCallback callback)
        {
            _episodes = episodes;
            _callback = callback;
        }

        public async Task CreateAndShareZipFile()
        {
            // Simple mode holds only when the app is not in advanced mode and no user is logged
            // in; a logged-in user in normal mode therefore still gets a zip, just without the
            // CSV.
            var isInSimpleMode = !App.IsInAdvancedMode && !await DependencyService.Get<Settings.User.B2CUserProvider>().IsUserLoggedIn();
            Directory.CreateDirectory(FileFolderName);
            var paths = new List<string>();

            //EPISODE FASES
            foreach (var episode in _episodes)
            {
                //PARSE TO FILES
                var excelFileName = GetFileName(episode, "xlsx");
                // Removes the five characters of ".xlsx", so "NEOB_<date>_<time>_<serial>.xlsx"
                // becomes "NEOB_<date>_<time>_<serial>", which the spreadsheet writer receives as
                // a name.
                var fileName = excelFileName.Substring(0, excelFileName.Length - 5);

                if (isInSimpleMode)
                {
                    var excelFilePath = Path.Combine(FileFolderName, excelFileName);
                    using (var excelFileStream = File.Create(excelFilePath))
                    {
                        ExcelGenerator.WriteEpisodeToStream(episode, excelFileStream, fileName);
                    }
                    paths.Add(excelFilePath);
                    continue;
                }

                using (var memoryStream = new MemoryStream())
                {
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    // leaveOpen is true so memoryStream survives disposal of the archive; the zip
                    // is only complete once this using block ends, which is why ToArray comes
                    // after it.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        using ( var stream = archive.CreateEntry(excelFileName).Open())
                        {
                            ExcelGenerator.WriteEpisodeToStream(episode, stream, fileName);
                        }

                        if (App.IsInAdvancedMode)
                        {
                            AddEpisodeCsv(episode, archive);
                        }

                        //Accelerometer Data
                        AddFile(episode.AccelerometerDataContentBase64, FileType.Acceleration, episode, archive);

                        // ECG Data
                        AddFile(episode.ECGDataContentBase64, FileType.ECG, episode, archive);

                        // Parameter Data
                        AddFile(episode.ParameterDataContentBase64, FileType.Parametrized, episode, archive);

                        // Event Data
                        AddEventData(episode, archive);
                    }

                    // Taken after the archive is disposed, so the bytes contain the finished zip.
                    var data = memoryStream.ToArray();
                    // The zip and every entry inside it share one base name and differ only in
                    // extension; File.Create replaces any existing file with the same name.
                    var filePath = Path.Combine(FileFolderName, GetFileName(episode, "zip"));
                    using (var stream = File.Create(filePath))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        await stream.WriteAsync(data, 0, data.Length);
                    }
                    paths.Add(filePath);
                    memoryStream.Flush();
                }

            }
            //EPISODE FASES

            _callback.ShowHideActivitiyIndicator(false);

            // Set contents
            if (paths.Count > 0)
            {
                // With an empty episode list no share request is made, though the loading
                // indicator has already been hidden above.
                var files = paths.Select(path => new ShareFile(path)).ToList();

                var request = new ShareMultipleFilesRequest
                {
                    Title = "Share episode(s)",
                    Files = files
                };

                // Only on iOS tablets does the request get an anchor rectangle, of zero size at
                // (0, 20).
                if (Device.RuntimePlatform == Device.iOS && Device.Idiom == TargetIdiom.Tablet)
                {
                    request.PresentationSourceBounds = new System.Drawing.Rectangle(0, 20, 0, 0);
                }
                // Send request
                await Share.RequestAsync(request);
            }
        }

        /// <summary>
        /// Decodes and parses the event data, then writes one "key: value" line per item as a UTF-8
        /// text entry. Invalid base64 makes Convert.FromBase64String throw and an unparseable start
        /// date makes DateTime.Parse throw, which aborts the whole export.
        /// </summary>
        private void AddEventData(DbEpisode episode, ZipArchive archive)
        {
            // Get episode event data and add it to zip file
            var eventData = EventDataParser.Parse(Convert.FromBase64String(episode.EventDataContentBase64));
            var stringBuilder = new StringBuilder();
            foreach (var eventDataItem in eventData)
            {
                stringBuilder.Append(eventDataItem.Key);
                stringBuilder.Append(": ");
                var value = eventDataItem.Value;
                if (EventDataNames.GetEventDataType(eventDataItem.Key) == EventDataType.EPISODE_START_DATE_AND_TIME)
                {
                    // ToLocalTime treats a parsed value of unspecified kind as UTC, so the listed
                    // start time is shifted into the device's zone and printed like "2020-01-05
                    // 14:23:00" in DateTimeFormat.
                    var dateTime = DateTime.Parse(value);
                    dateTime = dateTime.ToLocalTime();
                    value = dateTime.ToString(DateTimeFormat);
                }
                stringBuilder.Append(value);
                stringBuilder.AppendLine();
            }
            var fileContent = Encoding.UTF8.GetBytes(stringBuilder.ToString());
            using (var fileStream = archive.CreateEntry(GetFileName(episode, FileExtensionResolver.GetExtension(FileType.Event))).Open())
            {
                using (var stream = new MemoryStream(fileContent))
                {
                    stream.CopyTo(fileStream);
                }
            }
            Log.Debug($"Added {FileType.Event}. Battery voltage: {episode.BatteryVoltage}");
        }

        /// <summary>
        /// Static because it uses no instance state; the CSV combines the decoded event and
        /// parameter data with the episode's id, type and alias.
        /// </summary>
        private static void AddEpisodeCsv(DbEpisode episode, ZipArchive archive)
        {
            var csvStringBuilder = EpisodeCSVProvider.GetCSV(
            Convert.FromBase64String(episode.EventDataContentBase64),
            Convert.FromBase64String(episode.ParameterDataContentBase64),
            episode.EpisodeId, episode.EpisodeType, episode.NeoBeatAlias);
            var csvFileBytes = Encoding.UTF8.GetBytes(csvStringBuilder.ToString());
            var csvFileName = GetFileName(episode, "csv");
            var csvEntry = archive.CreateEntry(csvFileName);
            using (var csvStream = new MemoryStream(csvFileBytes))
            {
                using (var fileStream = csvEntry.Open())
                {
                    csvStream.CopyTo(fileStream);
                }
            }
        }

        /// <summary>
        /// Copies the decoded bytes unchanged into a new entry named after the episode with the
        /// extension for fileType.
        /// </summary>
        private void AddFile(string contentBase64, FileType fileType, DbEpisode episode, ZipArchive archive)
        {
            var zipArchiveEntry = archive.CreateEntry(GetFileName(episode, FileExtensionResolver.GetExtension(fileType)));
            using (var stream = new MemoryStream(Convert.FromBase64String(contentBase64)))
            {
                using (var fileStream = zipArchiveEntry.Open())
                {
                    stream.CopyTo(fileStream);
                }
            }
            Log.Debug($"Added {fileType}. Battery voltage: {episode.BatteryVoltage}");
        }

        /// <summary>
        /// Builds "NEOB_&lt;date&gt;_&lt;time&gt;_&lt;serial&gt;.&lt;ext&gt;" from the episode
        /// timestamp, read with zero offset and converted to local time; a null serial leaves the
        /// name ending in "_." before the extension.
        /// </summary>
        private static string GetFileName(DbEpisode episode, string extension)
        {
            var fileName = FileNamePrefix;
            var date = TimestampParser.GetDateWithOffsetFromTimeStamp((uint)episode.TimeStamp, 0).ToLocalTime().ToString(DateFormat);
            var time = TimestampParser.GetDateWithOffsetFromTimeStamp((uint)episode.TimeStamp, 0).ToLocalTime().ToString(TimeFormat);
            var serialNo = episode.NeoBeatSerialNo ?? "";
            fileName += "_" + date + "_" + time + "_" + serialNo + "." + extension;
            return fileName;
        }

        /// <summary>
        /// Deletes only the files directly inside the export folder, doing nothing when it is
        /// missing or empty; an IOException on any file stops the loop, leaving the remaining
        /// files, and is logged.
        /// </summary>
        public static void DeleteStoredFiles()
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(FileFolderName);
                if (!directory.Exists) return;

                var files = directory.GetFiles();

                if (files.Length == 0) return;

                foreach (var file in files)
                {
                    file.Delete();
                }
            }
            catch (IOException e)
            {
                Log.Error("delete_fail", e, "DF01", null);
            }
        }
    }
}
