/*
 * Bindable row model for one episode file on the device, wrapping its FileInfo and adding display
 * values. Setting TimeStamp derives local date and time strings, setting FileStatus refreshes the
 * computed FileStatusColor, and setting EpisodeExistsLocally picks the status icon glyph and font.
 * A bound view sees later changes only for properties whose setters raise a notification or that
 * another setter raises for them.
 */
using Zalrevel.NeoBeat.Files;
using Zalrevel.NeoBeat.Forms;
using Xamarin.Forms;
using TimestampParser = Zalrevel.NeoBeat.TimestampParser;

namespace NeoBeat.Episodes.ViewModel
{
    public class NeoBeatFileInfoModel : BindableObject
    {
        public NeoBeatFileInfoModel(FileInfo fileInfo)
        {
            FileInfo = fileInfo;
        }

        /// <summary>
        /// The device record this row wraps; TransferFiles in the episodes view model finds a row
        /// by comparing this field with Equals.
        /// </summary>
        public FileInfo FileInfo;


        private uint _timeStamp;

        public uint TimeStamp
        {
            get => _timeStamp;
            set
            {
                // The timestamp is parsed with a zero offset and converted to the phone's local
                // time before formatting. In the time format, the backslashes make the colons
                // literal, so the culture's time separator is not used. FormattedDate and
                // FormattedTime raise no change of their own, so their notifications are sent
                // here.
                _timeStamp = value;
                var date = TimestampParser.GetDateWithOffsetFromTimeStamp(_timeStamp, 0).ToLocalTime();
                FormattedDate = date.ToString("yyyy-MM-dd");
                date = TimestampParser.GetDateWithOffsetFromTimeStamp(_timeStamp, 0).ToLocalTime();
                FormattedTime = date.ToString(@"HH\:mm\:ss");
                OnPropertyChanged(nameof(FormattedDate));
                OnPropertyChanged(nameof(FormattedTime));
            }
        }

        private string _formattedDate;
        public string FormattedDate
        {
            get => _formattedDate;
            set { _formattedDate = value; }
        }
        private string _formattedTime;
        public string FormattedTime
        {
            get => _formattedTime;
            set { _formattedTime = value; }
        }

        private ushort _episodeLength;
        public ushort EpisodeLength
        {
            get => _episodeLength;
            set { _episodeLength = value; }
        }
        private string _episodeLengthDisplayable;
        public string EpisodeLengthDisplayable
        {
            get => _episodeLengthDisplayable;
            set { _episodeLengthDisplayable = value; }
        }

        private ushort _patientTime;

        public ushort PatientTime
        {
            get => _patientTime;
            set { _patientTime = value; }
        }
        private string _patientTimeDisplayable;

        public string PatientTimeDisplayable
        {
            get => _patientTimeDisplayable;
            set { _patientTimeDisplayable = value; }
        }
        private string _episodeDurationOnPatientDisplayable;
        public string EpisodeDurationOnPatientDisplayable
        {
            get => _episodeDurationOnPatientDisplayable;
            set
            {
                _episodeDurationOnPatientDisplayable = value;
                OnPropertyChanged(nameof(EpisodeDurationOnPatientDisplayable));
            }
        }

        private FileStatus _fileStatus;
        public FileStatus FileStatus
        {
            get => _fileStatus;
            set
            {
                _fileStatus = value;
                OnPropertyChanged(nameof(FileStatus));
                // FileStatusColor has no setter and is computed from the status, so its change is
                // raised here.
                OnPropertyChanged(nameof(FileStatusColor));
            }
        }

        private bool _episodeExistsLocally;
        public bool EpisodeExistsLocally
        {
            get => _episodeExistsLocally;
            set
            {
                // Every assignment, even of an unchanged value, resets the icon: Phone when the
                // file is local, DownloadTwo otherwise. Until the property is assigned once,
                // FileStatusText and FileStatusFontFamily stay null, although the flag reads
                // false.
                _episodeExistsLocally = value;
                if (_episodeExistsLocally)
                {
                    var icon = Icon.Phone;
                    FileStatusText = icon.Symbol.ToString();
                    FileStatusFontFamily = icon.FontName;
                }
                else
                {
                    var icon = Icon.DownloadTwo;
                    FileStatusText = icon.Symbol.ToString();
                    FileStatusFontFamily = icon.FontName;
                }
                OnPropertyChanged(nameof(EpisodeExistsLocally));
            }
        }

        private string _fileStatusText;
        public string FileStatusText
        {
            get => _fileStatusText;
            set
            {
                _fileStatusText = value;
                OnPropertyChanged(nameof(FileStatusText));
            }
        }

        private string _fileStatusFontFamily;
        public string FileStatusFontFamily
        {
            get => _fileStatusFontFamily;
            set
            {
                _fileStatusFontFamily = value;
                OnPropertyChanged(nameof(FileStatusFontFamily));
            }
        }

        public Color FileStatusColor
        {
            // NeverTransferred files get NeoBeatBlue and every other status gets DarkGreyText;
            // bindings learn of changes through the FileStatus setter.
            get
            {
                if (_fileStatus == FileStatus.NeverTransferred)
                {
                    return StyleGuideBase.NeoBeatBlue;
                }
                return StyleGuideBase.DarkGreyText;
            }
        }

    }
}
