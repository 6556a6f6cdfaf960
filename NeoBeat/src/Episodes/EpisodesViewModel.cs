/*
 * Wraps one stored DbEpisode as a bindable row of the episode list and holds display-ready copies
 * of its fields. Some setters derive other values: TimeStamp fills Date and Time in local time,
 * OnPatientTime fills a minutes-and-seconds string, and IsInEditMode picks the row background.
 * Setters that feed derived or computed properties also raise change events for them, so bindings
 * to HasNotUploadedEpisodes, AllUploadedEpisodes and HaveNeoBeatAlias refresh. The plain Id, Date,
 * Time, OnPatientTimeDisplayable and ContentGridBackgroundColor setters raise nothing on their
 * own.
 */
using System.ComponentModel;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Forms;
using Zalrevel.NeoBeat.Forms.Util;
using NeoBeat.Models.Db;
using Xamarin.Forms;

namespace NeoBeat.Episodes 
{
    public class EpisodesViewModel : BindableObject, INotifyPropertyChanged
    {
        /// <summary>
        /// The source record is only stored here. No property reads from it, so callers must set
        /// each property themselves, as GetLocalEpisodes does in its object initializer.
        /// </summary>
        public DbEpisode Episode;

        string _id;
        long _timeStamp;
        string _date;
        string _time;
        int _onPatientTime;
        string _onPatientTimeDisplayable;
        string _neoBeatSerialNo;
        string _neoBeatAlias;
        string _episodeId;
        bool _isClinicalSession;
        bool _isUploaded;
        bool _isInEditMode;
        Color _contentGridBackgroundColor;
        
        public EpisodesViewModel(DbEpisode episode)
        {
            Episode = episode;
        }

        public string Id {
            get => _id;
            set => _id = value;
        }

        public long TimeStamp
        {
            get => _timeStamp;
            set {
                _timeStamp = value;

                // The long is cast to uint, so in the default unchecked context any value above
                // uint.MaxValue is truncated before parsing. The offset argument is zero, and the
                // result is converted to local time, so the row shows the device's local date.
                var date = TimestampParser.GetDateWithOffsetFromTimeStamp((uint) _timeStamp, 0);
                date = date.ToLocalTime();
                Date = date.ToString(@"yyyy-MM-dd");

                date = TimestampParser.GetDateWithOffsetFromTimeStamp((uint) _timeStamp, 0);
                date = date.ToLocalTime();
                // The colons are escaped so they print literally rather than as the culture's time
                // separator, e.g. 14:05:09.
                Time = date.ToString(@"HH\:mm\:ss");
                // The Date and Time setters raise no change event themselves, so both events are
                // raised here after the two strings are set.
                OnPropertyChanged(nameof(Date));
                OnPropertyChanged(nameof(Time));
            }
        }
        public string Date {
            get => _date;
            set => _date = value;
        }

        public string Time {
            get => _time;
            set => _time = value;
        }

        public int OnPatientTime
        {
            get => _onPatientTime;
            set  {
                _onPatientTime = value;
                // The value is treated as seconds. The formatted string goes through a setter that
                // does not notify, which is why the change is raised on the next line.
                OnPatientTimeDisplayable = Formatter.FormatSecondsToMinutesAndSeconds(_onPatientTime);
                OnPropertyChanged(nameof(OnPatientTimeDisplayable));
            }
        }

        public string OnPatientTimeDisplayable {
            get => _onPatientTimeDisplayable;
            set => _onPatientTimeDisplayable = value;
        }

        public string NeoBeatSerialNo {
            get => _neoBeatSerialNo;
            set {
                _neoBeatSerialNo = value;
                OnPropertyChanged(nameof(NeoBeatSerialNo));
            }
        }

        public string NeoBeatAlias {
            get => _neoBeatAlias;
            set {
                _neoBeatAlias = value;
                OnPropertyChanged(nameof(NeoBeatAlias));
                OnPropertyChanged(nameof(HaveNeoBeatAlias));
            }
        }

        /// <summary>
        /// Is false for both a null and an empty alias. Its change event comes from the
        /// NeoBeatAlias setter.
        /// </summary>
        public bool HaveNeoBeatAlias => !string.IsNullOrEmpty(NeoBeatAlias);

        public string EpisodeId
        {
            get => _episodeId;
            set {
                _episodeId = value;
                OnPropertyChanged(nameof(EpisodeId));
            }
        }
        
        public bool IsClinicalSession
        {
            get => _isClinicalSession;
            set {
                _isClinicalSession = value;
                OnPropertyChanged(nameof(IsClinicalSession));
            }
        }

        public bool IsUploaded {
            get => _isUploaded;
            set {
                _isUploaded = value;
                OnPropertyChanged(nameof(IsUploaded));
                OnPropertyChanged(nameof(HasNotUploadedEpisodes));
                OnPropertyChanged(nameof(AllUploadedEpisodes));
            }
        }

        /// <summary>
        /// Both flags are false while the row is in edit mode, i.e. selected. Their change events
        /// are raised by the IsUploaded and IsInEditMode setters, because these getters have no
        /// setter of their own.
        /// </summary>
        public bool HasNotUploadedEpisodes => !_isUploaded && !_isInEditMode;
        public bool AllUploadedEpisodes => _isUploaded && !_isInEditMode;

        public bool IsInEditMode
        {
            get => _isInEditMode;
            set {
                _isInEditMode = value;
                // A selected row turns CheckedGray and a deselected row turns white. The colour
                // setter does not notify, so its event is raised right after.
                ContentGridBackgroundColor = _isInEditMode ? StyleGuideBase.CheckedGray : Color.White;
                OnPropertyChanged(nameof(ContentGridBackgroundColor));
                OnPropertyChanged(nameof(IsInEditMode));
                OnPropertyChanged(nameof(AllUploadedEpisodes));
                OnPropertyChanged(nameof(HasNotUploadedEpisodes));
            }
        }

        public Color ContentGridBackgroundColor {
            get => _contentGridBackgroundColor;
            set => _contentGridBackgroundColor = value;
        }
    }
}
