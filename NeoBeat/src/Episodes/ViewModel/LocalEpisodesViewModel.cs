/*
 * Holds the state of the episode list screen: an observable list of episode rows loaded from the
 * local database, plus flags and status texts that the view binds to. The constructor subscribes
 * to network changes, user status changes, upload completion and upload failure; each handler
 * updates flags, raises one of the public events or calls UpdateUI. GetLocalEpisodes rebuilds the
 * list from the database, and UpdateUI recomputes the counts and flags from whatever EpisodesList
 * holds after rows are deleted, selected or change upload state. Sorting and sort icons go through
 * a LocalEpisodeSortHelper whose columns must be registered with AddSortColumns before their icon
 * is requested.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;
using Microsoft.AppCenter.Crashes;
using NeoBeat.AppResources;
using Newtonsoft.Json;
using NeoBeat.Episodes.Sort;
using NeoBeat.Models.Db;
using NeoBeat.Settings.User;
using Plugin.DeviceInfo;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Log = Zalrevel.BLE.Log;

namespace NeoBeat.Episodes.ViewModel {
    public class LocalEpisodesViewModel : BindableObject, INotifyPropertyChanged {
        readonly NeoBeat.Settings.User.B2CUserProvider                             _userProvider;
        readonly LocalEpisodeSortHelper                                            _sortHelper;

        /// <summary>
        /// All three events start with an empty handler, so invoking them cannot hit null unless a
        /// subscriber assigns null.
        /// </summary>
        public          EventHandler<bool>                                         MissingInternetConnection = (sender, value) => { };
        public          EventHandler<bool>                                         HasUnreadEpisodes         = (sender, value) => { };
        public          EventHandler<bool>                                         UploadDidFail             = (sender, value) => { };
        public readonly ObservableCollection<EpisodesViewModel>                    EpisodesList              = new ObservableCollection<EpisodesViewModel>();
        bool                                                                       _haveEpisodes;
        bool                                                                       _doNotHaveEpisodes;
        bool                                                                       _hasUnUploadedEpisodes;
        string                                                                     _episodeStatusText;
        bool                                                                       _noInternetAccess;
        bool                                                                       _hasInfoToShow;
        bool                                                                       _isInEditMode;
        string                                                                     _episodesSelected;
        bool                                                                       _shouldShowShareButton;
        bool                                                                       _episodeUploadDidFail;
        string                                                                     _episodeUploadFailedStatusText;

        /// <summary>
        /// This auto-property raises no change event. It is recomputed inside GetLocalEpisodes and
        /// UpdateUI and read there to build the status text.
        /// </summary>
        public int NumEpisodesNotUploaded { get; set; }

        public LocalEpisodesViewModel() {
            _userProvider = DependencyService.Get<NeoBeat.Settings.User.B2CUserProvider>();
            _sortHelper   = new LocalEpisodeSortHelper();

            // On every network type change, an upload is started if the connection now has
            // internet. NoInternetAccess is then set and MissingInternetConnection is raised with
            // that negated value.
            CrossDevice.Network.WhenNetworkTypeChanged().Subscribe(networkType => {
                bool hasInternetConnection = App.GetInternetConnectivity(networkType);

                if (hasInternetConnection) { App.StartEpisodeUploadIfLoggedIn(); }

                NoInternetAccess = !hasInternetConnection;
                MissingInternetConnection?.Invoke(this, NoInternetAccess);
            });

            // The task from SetHasInfoToShowAsync is not awaited, so HasInfoToShow updates after
            // the sign-in check completes.
            _userProvider.SubscribeUserStatusChanged((_1, _2) => { SetHasInfoToShowAsync(); });

            // IsInEditMode is still false at this point, so the share button starts hidden.
            ShouldShowShareButton = IsInEditMode;

            // Rows are matched to the uploaded episode by Id and take its IsUploaded flag.
            // UpdateUI then refreshes the counts on the main thread.
            EpisodeDatabaseProvider.Database.SubscribeToUploadedEpisode((arg1, episode) => {
                EpisodesList.ForEach(ep => {
                    if (ep.Id == episode.Id) {
                        ep.IsUploaded = episode.IsUploaded;
                    }
                });
                UpdateUI();
            });

            UploadManager.GetInstance().SubscribeToUploadFailed((arg1, didFailTuple) => {
                bool didFail = didFailTuple.Item1;
                string response = didFailTuple.Item2;
                EpisodeUploadDidFail = didFail;
                // The failure tuple carries a flag and a response string. The response is appended
                // in parentheses after "HTTP".
                EpisodeUploadFailedStatusText = Localization.EpisodeUploadFailed + " (HTTP " + response + ")";
                UploadDidFail?.Invoke(this, EpisodeUploadDidFail);
                UpdateUI();
            });
        }

        async Task SetHasInfoToShowAsync()
        {
            var isUserLoggedIn = await _userProvider.IsUserLoggedIn();
            // Is true only for a logged-in user who also has un-uploaded episodes, has a failed
            // upload after completing first login, or is offline. For example, a logged-in user
            // who is online, with every episode uploaded and no failure, gets false.
            HasInfoToShow      = (isUserLoggedIn && HasUnUploadedEpisodes) || (isUserLoggedIn && EpisodeUploadDidFail && App.Settings.CompletedFirstLogin) || (isUserLoggedIn && !App.IsConnectedToInternet());
        }

        public void GetLocalEpisodes() {
            // The database is read in the background and EpisodesList is cleared and filled on the
            // main thread; callers get control back before the list is loaded.
            _ = Task.Run(async () => {
                var dbEpisodes = await EpisodeDatabaseProvider.Database.GetAllEpisodesAsync();

                Device.BeginInvokeOnMainThread(() => {
                    EpisodesList.Clear();
                    // Records rejected by FileIsNotCorrupt are left out of the list but are not
                    // deleted from the database.
                    var episodesViewModels = dbEpisodes.Where(FileIsNotCorrupt).Select(e =>
                        new EpisodesViewModel(e) {
                            Id                        = e.Id,
                            EpisodeId                 = e.EpisodeId,
                            TimeStamp                 = e.TimeStamp,
                            OnPatientTime             = e.PatientTime,
                            NeoBeatSerialNo           = e.NeoBeatSerialNo,
                            NeoBeatAlias              = DependencyService.Get<NeoBeatSettings>().GetAlias(e.NeoBeatSerialNo),
                            IsUploaded                = e.IsUploaded,
                            IsClinicalSession = e.EpisodeType == (int)SessionType.Clinical
                        });
                    // A fresh load is always ordered by date, whatever sort the user picked
                    // before.
                    var sortedEpisodes = _sortHelper.Sort(episodesViewModels, SortPriority.ByDate);
                    foreach (EpisodesViewModel episode in sortedEpisodes) {
                        EpisodesList.Add(episode);
                    }

                    HaveEpisodes             = EpisodesList.Count > 0;
                    NumEpisodesNotUploaded   = EpisodesList.Count(e => e.IsUploaded == false);
                    // Exactly one pending episode uses the singular text. Zero, two or more use
                    // the plural text, e.g. 3 gives the plural format filled with 3.
                    EpisodeStatusText        = NumEpisodesNotUploaded == 1 ? string.Format(Localization.EpisodeNotTransferred, NumEpisodesNotUploaded) : string.Format(Localization.EpisodesNotTransferred, NumEpisodesNotUploaded);
                    HasUnUploadedEpisodes    = NumEpisodesNotUploaded > 0;
                    HasUnreadEpisodes?.Invoke(this, HasUnUploadedEpisodes);
                    // Unlike UpdateUI, a load also refreshes NoInternetAccess and starts an
                    // upload. It does not recompute the edit-mode selection.
                    NoInternetAccess         = !App.IsConnectedToInternet();
                    SetHasInfoToShowAsync();
                    App.StartEpisodeUploadIfLoggedIn();
                });
            });
        }

        bool FileIsNotCorrupt(DbEpisode dbEpisode) {
            // An episode counts as usable only when all three fields are below these limits; a
            // record that reaches any limit is dropped.
            return dbEpisode.FileSize < 4200000000 && dbEpisode.EpisodeLength < 65535 && dbEpisode.PatientTime < 65535;
        }

        public bool HaveEpisodes {
            get => _haveEpisodes;
            set {
                _haveEpisodes      = value;
                // DoNotHaveEpisodes is kept as the negation of HaveEpisodes so the view can bind
                // to either one without a converter.
                DoNotHaveEpisodes = !_haveEpisodes;
                OnPropertyChanged(nameof(HaveEpisodes));
            }
        }
        public bool DoNotHaveEpisodes {
            get => _doNotHaveEpisodes;
            set {
                _doNotHaveEpisodes = value;
                OnPropertyChanged(nameof(DoNotHaveEpisodes));
            }
        }
        public bool HasUnUploadedEpisodes {
            get => _hasUnUploadedEpisodes;
            set {
                _hasUnUploadedEpisodes = value;
                OnPropertyChanged(nameof(HasUnUploadedEpisodes));
            }
        }
        public string EpisodeStatusText {
            get => _episodeStatusText;
            set {
                _episodeStatusText = value;
                OnPropertyChanged(nameof(EpisodeStatusText));
            }
        }
        public bool NoInternetAccess {
            get => _noInternetAccess;
            set {
                _noInternetAccess = value;
                OnPropertyChanged(nameof(NoInternetAccess));
            }
        }
        public bool HasInfoToShow {
            get => _hasInfoToShow;
            set {
                _hasInfoToShow = value;
                OnPropertyChanged(nameof(HasInfoToShow));
            }
        }
        public bool IsInEditMode {
            get => _isInEditMode;
            set {
                _isInEditMode = value;
                OnPropertyChanged(nameof(IsInEditMode));
            }
        }
        public string EpisodesSelected {
            get => _episodesSelected;
            set {
                _episodesSelected = value;
                OnPropertyChanged(nameof(EpisodesSelected));
            }
        }
        
        internal void EditModeStateChanged() {
            // A row's IsInEditMode marks it as selected, so this counts the selected rows. With 3
            // selected, the text becomes 3 followed by the lowercased localized Selected word;
            // with none, edit mode ends and the text is empty.
            int numEpisodesSelected = EpisodesList.Count(e => e.IsInEditMode);
            IsInEditMode = numEpisodesSelected > 0;
            ShouldShowShareButton = IsInEditMode;
            EpisodesSelected = IsInEditMode ? $"{numEpisodesSelected} {Localization.Selected.ToLower()}" : "";
        }

        public void DeleteEpisode(EpisodesViewModel viewModel) {
            // The row is deleted from the database by Id first and then removed from the list.
            // UpdateUI recomputes the counts afterwards.
            EpisodeDatabaseProvider.Database.DeleteEpisodeById(viewModel.Id);
            EpisodesList.Remove(viewModel);
            UpdateUI();
        }

        public bool ShouldShowShareButton {
            get => _shouldShowShareButton;
            set {
                _shouldShowShareButton = value;
                OnPropertyChanged(nameof(ShouldShowShareButton));
            }
        }
        public bool EpisodeUploadDidFail {
            get => _episodeUploadDidFail;
            set {
                _episodeUploadDidFail = value;
                OnPropertyChanged(nameof(EpisodeUploadDidFail));
            }
        }
        public string EpisodeUploadFailedStatusText {
            get => _episodeUploadFailedStatusText;
            set {
                _episodeUploadFailedStatusText = value;
                OnPropertyChanged(nameof(EpisodeUploadFailedStatusText));
            }
        }

        public void DeleteSelectedEpisodes() {
            // ToList copies the selected rows first, because removing items from EpisodesList
            // while enumerating it would throw InvalidOperationException.
            var episodesToDelete = EpisodesList.Where(e => e.IsInEditMode).ToList();
            foreach (EpisodesViewModel episode in episodesToDelete) {
                EpisodeDatabaseProvider.Database.DeleteEpisodeById(episode.Id);
                EpisodesList.Remove(episode);
            }
            UpdateUI();
        }

        public void UpdateUI() {
            // The recomputation is posted to the main thread, so it is safe to call from the
            // database and upload callbacks above. The flags change only after the current call
            // returns.
            Device.BeginInvokeOnMainThread(() => {
                EditModeStateChanged();
                HaveEpisodes             = EpisodesList.Count > 0;
                NumEpisodesNotUploaded   = EpisodesList.Count(ep => ep.IsUploaded == false);
                EpisodeStatusText        = NumEpisodesNotUploaded == 1 ? string.Format(Localization.EpisodeNotTransferred, NumEpisodesNotUploaded) : string.Format(Localization.EpisodesNotTransferred, NumEpisodesNotUploaded);
                HasUnUploadedEpisodes    = NumEpisodesNotUploaded > 0;
                HasUnreadEpisodes?.Invoke(this, HasUnUploadedEpisodes);
                SetHasInfoToShowAsync();
            });
        }

        // Sort
        public void Sort(SortPriority sortPriority) {
            // ToList takes a snapshot before Clear. Without it, a result evaluated lazily over
            // EpisodesList would be read after the list is emptied. Clear raises a reset, and each
            // Add raises its own add notification.
            var sortedEpisodes = _sortHelper.Sort(EpisodesList, sortPriority).ToList();
            EpisodesList.Clear();
            Log.Debug("Cleared all episodes");
            foreach (EpisodesViewModel episode in sortedEpisodes) {
                EpisodesList.Add(episode);
                Log.Debug($"Added episode");
            }
        }

        public Zalrevel.NeoBeat.Forms.Icon GetIconForSortPriority(string sortPriority) {
            // Throws KeyNotFoundException unless that name was first registered through
            // AddSortColumns.
            return _sortHelper.GetIconForSortPriority(sortPriority);
        }

        public void AddSortColumns(string columnName, bool desc) {
            // Dictionary.Add throws ArgumentException if the same column name is registered twice.
            _sortHelper.SortColumns.Add(columnName, desc);
        }
    }
}
