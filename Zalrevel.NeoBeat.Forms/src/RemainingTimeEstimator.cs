using System;
using System.ComponentModel;
using System.Diagnostics;
using Zalrevel.NeoBeat.Forms.Util;

namespace Zalrevel.NeoBeat.Forms
{
    /// <summary>
    /// Turns progress reports (0..1 of the whole job, made of numberOfParts parts) into a progress
    /// value for a bar, "done/total" parts and a remaining-time text. The remaining time assumes
    /// the rate so far holds: elapsed * (estimateAtProgress - progress) / progress.
    /// </summary>
    public class RemainingTimeEstimator : INotifyPropertyChanged
    {
        readonly string _cancellingText;
        readonly string _timeRemainingText;
        readonly int _numberOfParts;
        readonly bool _timeFromFirstProgress;
        readonly double _estimateAtProgress;
        readonly Stopwatch _stopwatch = new Stopwatch();
        double _smoothProgress;
        string _partIndexString;
        string _estimatedTimeRemainingFormatted = "";
        bool _processCancelled;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <param name="timeRemainingText">Shown with the time: "{0}" in it is replaced, else the time is appended.</param>
        /// <param name="timeFromFirstProgress">true: the clock starts at the first progress report (set-up time before it,
        /// e.g. a DFU connect, does not count); false: it starts now.</param>
        /// <param name="estimateAtProgress">The progress at which the job is done.</param>
        public RemainingTimeEstimator(string cancellingText, string timeRemainingText, int numberOfParts = 1, bool timeFromFirstProgress = true, double estimateAtProgress = 1.0)
        {
            _cancellingText = cancellingText;
            _timeRemainingText = timeRemainingText;
            _numberOfParts = Math.Max(numberOfParts, 1);
            _timeFromFirstProgress = timeFromFirstProgress;
            _estimateAtProgress = estimateAtProgress;
            _partIndexString = $"0/{_numberOfParts}";
            if (!timeFromFirstProgress)
            {
                _stopwatch.Start();
            }
        }

        /// <summary>The progress to show, 0..1; it never goes back (a re-read part does not shrink the bar).</summary>
        public double SmoothProgress => _smoothProgress;

        /// <summary>Finished parts of all, e.g. "1/3".</summary>
        public string PartIndexString => _partIndexString;

        public string EstimatedTimeRemainingFormatted => _estimatedTimeRemainingFormatted;

        /// <summary>Once set, the remaining-time text is the cancelling message.</summary>
        public bool ProcessCancelled
        {
            get => _processCancelled;
            set
            {
                _processCancelled = value;
                if (value)
                {
                    UpdateText(_cancellingText);
                }
            }
        }

        /// <param name="fraction">Progress of the whole job, 0..1.</param>
        public void UpdateRealProgress(double fraction)
        {
            fraction = Math.Min(Math.Max(fraction, 0), 1);
            if (!_stopwatch.IsRunning && _timeFromFirstProgress)
            {
                _stopwatch.Start();
                if (fraction <= 0) return;
            }

            if (fraction > _smoothProgress)
            {
                _smoothProgress = fraction;
                Notify(nameof(SmoothProgress));
            }

            if (_processCancelled || fraction <= 0)
            {
                return;
            }
            var remainingSeconds = _stopwatch.Elapsed.TotalSeconds * Math.Max(_estimateAtProgress - fraction, 0) / fraction;
            var time = Formatter.FormatSecondsToMinutesAndSeconds(remainingSeconds);
            UpdateText(_timeRemainingText != null && _timeRemainingText.Contains("{0}") ? string.Format(_timeRemainingText, time) : $"{_timeRemainingText} {time}");
        }

        internal void PartsCompleted(int parts)
        {
            _partIndexString = $"{parts}/{_numberOfParts}";
            Notify(nameof(PartIndexString));
        }

        void UpdateText(string text)
        {
            if (text == _estimatedTimeRemainingFormatted) return;
            _estimatedTimeRemainingFormatted = text;
            Notify(nameof(EstimatedTimeRemainingFormatted));
        }

        void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
