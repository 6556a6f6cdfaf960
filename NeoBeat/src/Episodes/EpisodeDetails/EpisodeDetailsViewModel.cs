/*
 * Turns one stored episode into display strings once, at construction, and tracks two editable
 * values, the case id and the clinical flag, against a saved baseline. The setters announce both
 * themselves and SaveButtonVisible, which compares the current values with that baseline.
 * ApplyChanges copies the edits into the shared DbEpisode and moves the baseline forward, which
 * hides the button again.
 */
using System;
using System.Linq;
using NeoBeat.Episodes.EpisodeDetails.Styles;
using NeoBeat.Models.Db;
using Xamarin.Forms;
using Zalrevel.NeoBeat;
using Zalrevel.NeoBeat.Files.EventData;
using Zalrevel.NeoBeat.Forms.Util;

namespace NeoBeat.Episodes.EpisodeDetails
{
    /// <summary>
    /// Presents one stored episode and holds the two edits the details page allows: the case id
    /// and the clinical-use flag. EpisodeType 1 marks a clinical session.
    /// </summary>
    public class EpisodeDetailsViewModel : BindableObject
    {
        public const int ClinicalEpisodeType = EpisodeType.ClinicalSignOff;

        private string _savedEpisodeId;
        private bool _savedIsClinicalUse;
        private string _episodeId;
        private bool _isClinicalUse;

        public EpisodeDetailsViewModel(DbEpisode episode)
        {
            Episode = episode;

            // The stored stamp is cast to uint, read with offset 0 and shown in local time; the
            // colons are escaped so the culture's time separator is not put in their place.
            TimeStampDisplayable = TimestampParser.GetDateWithOffsetFromTimeStamp((uint) episode.TimeStamp, 0).ToLocalTime().ToString(@"yyyy-MM-dd HH\:mm\:ss");
            Duration = Formatter.FormatSecondsToMinutesAndSeconds(episode.EpisodeLength);
            // A null alias from App.Settings, or no settings at all, falls back to the alias
            // stored with the episode.
            var alias = App.Settings?.GetAlias(episode.NeoBeatSerialNo) ?? episode.NeoBeatAlias;
            // With alias "Ward" and serial "A123" this gives "Ward (A123)"; a null or empty alias
            // gives just "A123".
            AliasAndSerialNumber = string.IsNullOrEmpty(alias) ? episode.NeoBeatSerialNo : string.Format("{0} ({1})", alias, episode.NeoBeatSerialNo);
            FirmwareVersion = episode.Firmware;
            DeviceId = ReadDeviceIdentifier(episode) ?? episode.NeoBeatSerialNo;
            // Negative values mark a reading missing from the episode's event data.
            BatteryVoltage = episode.BatteryVoltage < 0 ? "-" : string.Format("{0} mV", episode.BatteryVoltage);
            BleComStatus = episode.LiveStreaming ? "On" : "Off";
            EcgRate = string.Format("{0} Hz", episode.ECGSampleFrequency);
            Timeout = episode.Inactivity < 0 ? "-" : Formatter.FormatSecondsToMinutesAndSeconds(episode.Inactivity);

            // A null stored id becomes the empty string, so an untouched empty entry box matches
            // the baseline and the save button stays hidden.
            _episodeId = _savedEpisodeId = episode.EpisodeId ?? "";
            _isClinicalUse = _savedIsClinicalUse = episode.EpisodeType == ClinicalEpisodeType;
        }

        public DbEpisode Episode { get; }

        public string TimeStampDisplayable { get; }
        public string Duration { get; }
        public string AliasAndSerialNumber { get; }
        public string FirmwareVersion { get; }
        public string DeviceId { get; }
        public string BatteryVoltage { get; }
        public string BleComStatus { get; }
        public string EcgRate { get; }
        public string Timeout { get; }

        public double EpisodeIdInputBoxWidth => EpisodeDetailsPageStyle.EpisodeIdInputBoxWidth;

        public string EpisodeId
        {
            get => _episodeId;
            set
            {
                if (_episodeId == value)
                    return;
                _episodeId = value;
                OnPropertyChanged();
                // SaveButtonVisible is computed, so it has to be announced whenever a value it
                // reads changes.
                OnPropertyChanged(nameof(SaveButtonVisible));
            }
        }

        public bool IsClinicalUse
        {
            get => _isClinicalUse;
            set
            {
                if (_isClinicalUse == value)
                    return;
                _isClinicalUse = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SaveButtonVisible));
            }
        }

        /// <summary>
        /// True while the case id (ignoring surrounding blanks) or the flag differs from what is
        /// stored.
        /// </summary>
        public bool SaveButtonVisible => (EpisodeId ?? "").Trim() != _savedEpisodeId || IsClinicalUse != _savedIsClinicalUse;

        /// <summary>
        /// Writes the edits into the episode and makes them the new saved state. The episode is
        /// marked not uploaded, so the cloud receives the edited version.
        /// </summary>
        public void ApplyChanges()
        {
            // The episode gets the trimmed id, while the bound EpisodeId keeps any blanks;
            // SaveButtonVisible trims too, so " ab " against a saved "ab" counts as unchanged.
            Episode.EpisodeId = (EpisodeId ?? "").Trim();
            // The type is rewritten only when the flag changed, so a non-clinical type other than
            // 0 survives an edit that touches only the id.
            if (IsClinicalUse != _savedIsClinicalUse)
                Episode.EpisodeType = IsClinicalUse ? ClinicalEpisodeType : 0;
            Episode.IsUploaded = false;

            _savedEpisodeId = Episode.EpisodeId;
            _savedIsClinicalUse = IsClinicalUse;
            OnPropertyChanged(nameof(SaveButtonVisible));
        }

        private static string ReadDeviceIdentifier(DbEpisode episode)
        {
            try
            {
                // The event data is decoded from Base64 and parsed, and the first entry under the
                // device identifier name is taken; no such entry, or a blank value, gives null,
                // and the constructor then shows the serial number.
                var name = EventDataNames.GetName(EventDataType.DEVICE_IDENTIFIER);
                var value = EventDataParser.Parse(Convert.FromBase64String(episode.EventDataContentBase64 ?? "")).FirstOrDefault(e => e.Key == name).Value;
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim('\0', ' ');
            }
            catch (FormatException)
            {
                // Only a FormatException, such as malformed Base64, is caught here; any other
                // exception reaches the constructor.
                return null;
            }
        }
    }
}
