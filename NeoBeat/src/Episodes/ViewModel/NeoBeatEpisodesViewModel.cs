/*
 * Bindable view model for a page that lists the episode files stored on one charging NeoBeat
 * device. GetUnreadEpisodes queries the device over BLE and marks which files already exist in the
 * local episode database, matching by timestamp. It keeps every file in AllFilesCollectionCache
 * and puts only never-transferred ones into FileInfoList, the list the page binds to.
 * ToggleEpisodeList and Sort rebuild FileInfoList through one shared sort helper. TransferFiles
 * downloads chosen files, stores each in the database as it arrives and marks the matching list
 * entry as transferred, while the summary properties change only when the Update methods are
 * called.
 */
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.BLE;
using Zalrevel.NeoBeat.Forms.Util;
using NeoBeat.AppResources;
using NeoBeat.Episodes.Sort;
using NeoBeat.Models.Db;
using NeoBeat.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using TimestampParser = Zalrevel.NeoBeat.TimestampParser;

namespace NeoBeat.Episodes.ViewModel
{
    public class NeoBeatEpisodesViewModel : BindableObject
    {
        /// <summary>
        /// The list the page shows; it is readonly, so GetUnreadEpisodes, ToggleEpisodeList and
        /// Sort clear and refill this same instance and bindings keep pointing at it.
        /// </summary>
        public readonly ObservableCollection<NeoBeatFileInfoModel> FileInfoList;
        /// <summary>
        /// Cleared and filled again by each GetUnreadEpisodes call.
        /// </summary>
        public List<NeoBeatFileInfoModel> AllFilesCollectionCache = new List<NeoBeatFileInfoModel>();
        /// <summary>
        /// One helper is kept for the view model's lifetime, so Sort, ToggleEpisodeList,
        /// AddSortColumns and GetIconForSortPriority all go through the same instance.
        /// </summary>
        private readonly NeoBeatEpisodeSortHelper _sortHelper;

        /// <summary>
        /// Static, so one value is shared by every instance of this view model.
        /// </summary>
        public static bool CancelRequested;
        /// <summary>
        /// Set from the device's reply at the start of GetUnreadEpisodes, and null until that call
        /// succeeds.
        /// </summary>
        public Version FirmwareVersion { get; set; }
        /// <summary>
        /// Read only when NoEpisodesViewVisibilityState is set, to choose the empty-list text;
        /// changing it raises no notification and does not refresh that text by itself.
        /// </summary>
        public bool FilterSwitchToggleState { get; set; }

        private ChargingNeoBeat _chargingNeoBeat;

        /// <summary>
        /// Assigning through the ChargingNeoBeat property fills NeoBeatNumber and NeoBeatName.
        /// Setting MainContentVisibilityState to true also hides the empty view and sets
        /// NoContentText, which reads "No episodes" because FilterSwitchToggleState is still false.
        /// </summary>
        public NeoBeatEpisodesViewModel(ChargingNeoBeat chargingNeoBeat)
        {
            ChargingNeoBeat = chargingNeoBeat;
            FileInfoList = new ObservableCollection<NeoBeatFileInfoModel>();
            _sortHelper = new NeoBeatEpisodeSortHelper();
            MainContentVisibilityState = true;
        }

        /// <summary>
        /// Looks only at FileInfoList, so entries in the cache but not shown are never returned; it
        /// picks entries that are both missing locally and NeverTransferred. It also refreshes
        /// HasNeverTransferredEpisodes from the same list as a side effect.
        /// </summary>
        public List<FileInfo> GetNoneLocalFileInfo()
        {
            var nonLocalFileInfos = new List<FileInfo>();
            foreach (var fileInfo in FileInfoList)
            {
                if (!fileInfo.EpisodeExistsLocally &&
                    fileInfo.FileStatus == FileStatus.NeverTransferred)
                {
                    nonLocalFileInfos.Add(fileInfo.FileInfo);
                }
            }

            UpdateNeverTransferredEpisodes(FileInfoList.ToList());
            return nonLocalFileInfos;
        }

        public ChargingNeoBeat ChargingNeoBeat
        {
            get => _chargingNeoBeat;
            // Reads value.DiscoveredNeobeat, so assigning null throws here; a null alias becomes
            // an empty name. The NeoBeatNumber and NeoBeatName setters raise no change
            // notification.
            set
            {
                _chargingNeoBeat = value;
                NeoBeatNumber = value.DiscoveredNeobeat.SerialNumber;
                NeoBeatName = value.DiscoveredNeobeat.Alias ?? "";
            }
        }

        private string _neoBeatNumber;
        public string NeoBeatNumber
        {
            get => _neoBeatNumber;
            set { _neoBeatNumber = value; }
        }

        private string _neoBeatName;
        public string NeoBeatName
        {
            get => _neoBeatName;
            set { _neoBeatName = value; }
        }

        private bool _isFetchingFiles;
        public bool IsFetchingFiles
        {
            get => _isFetchingFiles;
            set
            {
                _isFetchingFiles = value;
                OnPropertyChanged(nameof(IsFetchingFiles));
            }
        }
        private string _singleEpisodeDownloadEtaDisplayable;
        public string SingleEpisodeDownloadEtaDisplayable
        {
            get => _singleEpisodeDownloadEtaDisplayable;
            set
            {
                _singleEpisodeDownloadEtaDisplayable = value;
                OnPropertyChanged(nameof(SingleEpisodeDownloadEtaDisplayable));
            }
        }

        private string _episodeListingStatusText;
        public string EpisodeListingStatusText
        {
            get => _episodeListingStatusText;
            set
            {
                _episodeListingStatusText = value;
                OnPropertyChanged(nameof(EpisodeListingStatusText));
            }
        }

        private string _fileTransferTitleText;
        public string FileTransferTitleText
        {
            get => _fileTransferTitleText;
            set
            {
                _fileTransferTitleText = value;
                OnPropertyChanged(nameof(FileTransferTitleText));
            }
        }

        private string _fileTransferProgressText;
        public string FileTransferProgressText
        {
            get => _fileTransferProgressText;
            set
            {
                _fileTransferProgressText = value;
                OnPropertyChanged(nameof(FileTransferProgressText));
            }
        }

        private bool _transferAllUnreadClicked;
        public bool TransferAllUnreadClicked
        {
            get => _transferAllUnreadClicked;
            set
            {
                _transferAllUnreadClicked = value;
                OnPropertyChanged(nameof(TransferAllUnreadClicked));
            }
        }
        /// <summary>
        /// Completes with true when at least one New episode is listed. The work runs on a pool
        /// thread, so property changes are raised off the UI thread; FileInfoList is filled on it.
        /// </summary>
        public Task<bool> GetUnreadEpisodes()
        {
            // Both lists are emptied before any device work starts, so the page shows an empty
            // list while fetching, and the cache stays empty if the fetch fails.
            FileInfoList.Clear();
            AllFilesCollectionCache.Clear();
            IsFetchingFiles = true;
            // The returned task comes from this source rather than from Task.Run, so it completes
            // only after the main-thread step below has filled FileInfoList.
            var completionSource = new TaskCompletionSource<bool>();

            // The order is firmware query, clock set, local lookup, then listing. If any step
            // throws, fetching ends and the returned task faults with its exception.
            Task.Run(async () =>
            {
                // Get firmware version
                FirmwareVersion = await BLECommand.SendCommandAsync<Version>(ConfigCommands.GetFirmware, ChargingNeoBeat, null, 35000);

                //Set the time
                await BLECommand.SendCommandWithValueAsync<DateTime, DateTime>(ConfigCommands.SetRTCDateTime, ChargingNeoBeat, DateTime.Now, null, 35000);

                //Episodes
                var localEpisodes = await GetLocalEpisodes();

                int foundEpisodes = 0;
                int foundNewEpisodes = 0;
                // Reset before listing so that text from an earlier fetch does not remain while
                // the device is queried.
                EpisodeListingStatusText = "";
                // The callback runs once per file the device reports and updates the progress text
                // as it goes; for example, after three files of which two are NeverTransferred,
                // the format receives 3 and 2.
                var fileInfoList = await ChargingNeoBeat.SyncTimeAndListFilesAsync(fileInfo =>
                {
                    foundEpisodes++;
                    if (fileInfo.FileStatus== FileStatus.NeverTransferred)
                    foundNewEpisodes++;
                    
                    EpisodeListingStatusText = string.Format(Localization.FetchingEpisodeListDetails, foundEpisodes, foundNewEpisodes);
                },App.Settings.DeviceId);
                foreach (var fileInfo in fileInfoList)
                {
                    // A device file counts as local when any database episode has the same
                    // timestamp; nothing else is compared.
                    var exists = localEpisodes.ContainsKey(fileInfo.TimeStamp);

                    // The duration text joins patient time and episode length, each formatted by
                    // Formatter, with " / " between them and patient time first.
                    var newFileInfo = new NeoBeatFileInfoModel(fileInfo)
                    {
                        TimeStamp = fileInfo.TimeStamp,
                        EpisodeLength = fileInfo.EpisodeLength,
                        PatientTime = fileInfo.PatientTime,
                        FileStatus = fileInfo.FileStatus,
                        EpisodeExistsLocally = exists,
                        EpisodeDurationOnPatientDisplayable = $"{Formatter.FormatSecondsToMinutesAndSeconds(fileInfo.PatientTime)} / {Formatter.FormatSecondsToMinutesAndSeconds(fileInfo.EpisodeLength)}"
                    };

                    AllFilesCollectionCache.Add(newFileInfo);
                }

                // FileInfoList is filled on the main thread because the page binds to it; only
                // NeverTransferred files are shown at first, while the cache keeps every file for
                // ToggleEpisodeList.
                Device.BeginInvokeOnMainThread(() =>
                {
                    var neverTransmittedFiles = AllFilesCollectionCache.Where(f => f.FileStatus == FileStatus.NeverTransferred);
                    foreach (var fileInfo in _sortHelper.Sort(neverTransmittedFiles, SortPriority.ByDate))
                    {
                        FileInfoList.Add(fileInfo);
                    }

                    // Both summaries are computed from the shown list, which at this point holds
                    // only NeverTransferred files.
                    UpdateNumberOfEpisodesToDownload(FileInfoList.ToList());
                    UpdateNeverTransferredEpisodes(FileInfoList.ToList());

                    IsFetchingFiles = false;
                    Log.Debug("File info received.", nameof(GetUnreadEpisodes));
                    completionSource.SetResult(FileInfoList.Count > 0);
                });
            }).ContinueWith(task =>
            {
                // Only faults of the pool-thread work reach here, and all inner exceptions of the
                // AggregateException are passed on to the returned task.
                IsFetchingFiles = false;
                completionSource.SetException(task.Exception.InnerExceptions);
            }, TaskContinuationOptions.OnlyOnFaulted);
            return completionSource.Task;
        }

        /// <summary>
        /// When showNeverTransferred is false, every cached file is shown. The list is sorted by
        /// date in the direction last applied, without toggling it.
        /// </summary>
        internal void ToggleEpisodeList(bool showNeverTransferred)
        {
            FileInfoList.Clear();
            // With showNeverTransferred true, only NeverTransferred files pass; the source is the
            // full cache, so entries hidden earlier come back.
            var fileCache = AllFilesCollectionCache.Where(f => !showNeverTransferred || f.FileStatus == FileStatus.NeverTransferred);
            foreach (var fileInfo in _sortHelper.Sort(fileCache, SortPriority.ByDate, true))
            {
                FileInfoList.Add(fileInfo);
            }
        }

        /// <summary>
        /// Builds a lookup of database episode timestamps cast to uint; the dictionary is used as a
        /// set, so each key and its value are equal.
        /// </summary>
        private async Task<Dictionary<uint, uint>> GetLocalEpisodes()
        {
            var localEpisodes = await EpisodeDatabaseProvider.Database.GetAllEpisodesAsync();
            var localEpisodesHt = new Dictionary<uint, uint>();

            foreach (var episode in localEpisodes)
            {
                // Several database episodes may share a timestamp; the check keeps the first,
                // since Dictionary.Add throws on a duplicate key.
                if (!localEpisodesHt.ContainsKey((uint)episode.TimeStamp))
                {
                    localEpisodesHt.Add((uint)episode.TimeStamp, (uint)episode.TimeStamp);
                }
            }

            return localEpisodesHt;
        }

        /// <summary>
        /// True when any entry in the given list is missing locally and NeverTransferred; an empty
        /// list gives false.
        /// </summary>
        public void UpdateNeverTransferredEpisodes(List<NeoBeatFileInfoModel> list)
        {
            HasNeverTransferredEpisodes = list.Exists(viewModel => viewModel.EpisodeExistsLocally == false && viewModel.FileStatus == FileStatus.NeverTransferred);
        }

        internal void UpdateNumberOfEpisodesToDownload(List<NeoBeatFileInfoModel> list)
        {
            int count = list.Count(viewModel => viewModel.EpisodeExistsLocally == false && viewModel.FileStatus == FileStatus.NeverTransferred);

            // Zero and one both use the singular text: counts 0 and 1 give DownloadEpisodeSingle,
            // and 2 or more give DownloadEpisodePlural.
            if (count > 1)
            {
                DownloadNumberOfUnreadEpisodes = string.Format(Localization.DownloadEpisodePlural, count);
            }
            else
            {
                DownloadNumberOfUnreadEpisodes = string.Format(Localization.DownloadEpisodeSingle, count);
            }
        }

        private bool _hasNeverTransferredEpisodes;
        public bool HasNeverTransferredEpisodes
        {
            get => _hasNeverTransferredEpisodes;
            set
            {
                _hasNeverTransferredEpisodes = value;
                OnPropertyChanged(nameof(HasNeverTransferredEpisodes));
            }
        }

        private bool _mainContentVisibilityState;
        public bool MainContentVisibilityState
        {
            get => _mainContentVisibilityState;
            set
            {
                _mainContentVisibilityState = value;
                OnPropertyChanged(nameof(MainContentVisibilityState));
                // Every set also sets the empty-list view to the opposite value, so the two views
                // are switched together.
                NoEpisodesViewVisibilityState = !_mainContentVisibilityState;
            }
        }

        private bool _noEpisodesViewVisibilityState;
        public bool NoEpisodesViewVisibilityState
        {
            get => _noEpisodesViewVisibilityState;
            set
            {
                _noEpisodesViewVisibilityState = value;
                // NoContentText is recomputed on every set, even when visibility is unchanged, so
                // setting this after changing FilterSwitchToggleState brings the text up to date.
                NoContentText = FilterSwitchToggleState ? "No unread episodes" : "No episodes";
                OnPropertyChanged(nameof(NoEpisodesViewVisibilityState));
            }
        }

        private string _noContentText;
        public string NoContentText
        {
            get => _noContentText;
            set
            {
                _noContentText = value;
                OnPropertyChanged(nameof(NoContentText));
            }
        }

        private string _downloadNumberOfUnreadEpisodes;
        public string DownloadNumberOfUnreadEpisodes
        {
            get => _downloadNumberOfUnreadEpisodes;
            set
            {
                _downloadNumberOfUnreadEpisodes = value;
                OnPropertyChanged(nameof(DownloadNumberOfUnreadEpisodes));
            }
        }

        private bool _transferIsRunning;
        public bool TransferIsRunning
        {
            get => _transferIsRunning;
            set
            {
                _transferIsRunning = value;
                OnPropertyChanged(nameof(TransferIsRunning));
            }
        }

        public void Sort(SortPriority sortPriority)
        {
            // ToList copies the full sorted order before FileInfoList is cleared, so the refill
            // never reads from the collection it is emptying.
            var sorted = _sortHelper.Sort(FileInfoList, sortPriority).ToList();

            FileInfoList.Clear();
            foreach (var fileInfo in sorted)
            {
                FileInfoList.Add(fileInfo);
            }
        }

        public void AddSortColumns(string columnName, bool sorted)
        {
            _sortHelper.SortColumns.Add(columnName, sorted);
        }

        public Icon GetIconForSortPriority(string key)
        {
            return _sortHelper.GetIconForSortPriority(key);
        }

        /// <summary>
        /// The callback runs once per downloaded file. It builds an Episode with the device serial,
        /// the alias from NeoBeatSettings and the given firmware version, stores it as a DbEpisode,
        /// and logs the parsed UTC time with the expected and received byte counts, the latter
        /// being the sum of all FileContents value lengths.
        /// </summary>
        public Task<List<BLENeoBeatEpisode>> TransferFiles(List<FileInfo> filesToDownload,
            RemainingTimeEstimator remainingTimeEstimator,Version firmwareVersion)
        {
            return _chargingNeoBeat.TransferFilesAsync(filesToDownload, remainingTimeEstimator, downloadedEpisode =>
            {
                string alias = DependencyService.Get<NeoBeatSettings>().GetAlias(_chargingNeoBeat.SerialNumber);

                Episode episode = new Episode(downloadedEpisode.FileInfo,
                    downloadedEpisode.FileContents, _chargingNeoBeat.SerialNumber,
                    alias, firmwareVersion);

                Log.Debug($"#############################", nameof(TransferFiles));

                var newEpisode = new DbEpisode(episode, firmwareVersion);
                Log.Debug($"Got new file from NeoBeat: {newEpisode}", nameof(TransferFiles));

                string stringDate = "Timestamp parsed from fileinfo: ";
                var date = TimestampParser.GetDateWithOffsetFromTimeStamp((uint)newEpisode.TimeStamp, newEpisode.UtcOffset);
                date = date.ToUniversalTime();

                Log.Debug(stringDate + date.ToString(System.Globalization.CultureInfo.InvariantCulture), nameof(TransferFiles));
                Log.Debug($"Expected size: {downloadedEpisode.FileInfo.FileSize}. Actual: {downloadedEpisode.FileContents.Values.Sum(f => f.Length)}.", nameof(TransferFiles));
                Log.Debug($"#############################", nameof(TransferFiles));

                // A later GetUnreadEpisodes treats this file as local when the stored episode's
                // TimeStamp matches the device file's timestamp.
                EpisodeDatabaseProvider.Database.InsertEpisode(newEpisode);

                // Entries are matched by FileInfo.Equals against the shown list only; a download
                // with no matching shown entry is still stored but changes no list entry. Setting
                // both properties updates the entry's icon and color.
                var fileInfo = FileInfoList.FirstOrDefault(x => x.FileInfo.Equals(downloadedEpisode.FileInfo));
                if (fileInfo != null)
                {
                    fileInfo.EpisodeExistsLocally = true;
                    fileInfo.FileStatus = FileStatus.Transferred;
                }
            });
        }
    }

}
