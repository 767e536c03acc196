/*
 * Drives an update popup. A caller passes an UpdatePopupPresentation to Apply, which resolves
 * every bilingual text for the current language, clamps the progress value and copies the
 * visibility flags into bindable properties. The last presentation is kept, so toggling the
 * language replays it in the other language without the caller sending it again. The two actions
 * supplied at construction are wrapped in commands, and a third command flips the language.
 * Property setters go through Set, which notifies only when a value actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TorreBex.Models;

namespace TorreBex.ViewModels
{
    internal sealed class UpdatePopupViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Full width of the progress track. ProgressWidth scales it, so 50 percent gives a bar 192
        /// wide.
        /// </summary>
        private const double ProgressTrackWidth = 384d;

        private readonly Action _primaryAction;
        private readonly Action _dismissAction;
        private string _statusText;
        private string _versionText;
        private string _headline;
        private string _message;
        private string _channelNotice;
        private string _infoLabel;
        private string _releaseNotes;
        private string _progressLabel;
        private double _progressPercent;
        private bool _showProgress;
        private bool _showChannelNotice;
        private bool _showReleaseNotes;
        private bool _showRevitWarning;
        private bool _showActions;
        private bool _isPrimaryActionEnabled;
        private string _primaryActionText;
        private string _secondaryActionText;
        private string _revitWarningTitle;
        private string _revitWarningBody;
        /// <summary>
        /// Last presentation passed to Apply, replayed when IsEnglish changes. It stays null until
        /// the first non-null Apply.
        /// </summary>
        private UpdatePopupPresentation _current;
        private bool _isEnglish;

        public UpdatePopupViewModel(Action primaryAction, Action dismissAction)
        {
            _primaryAction = primaryAction;
            _dismissAction = dismissAction;
            // Because of the null-conditional invokes, a null action gives a command that does
            // nothing when run.
            PrimaryActionCommand = new RelayCommand(_ => _primaryAction?.Invoke());
            DismissCommand = new RelayCommand(_ => _dismissAction?.Invoke());
            // Goes through the IsEnglish setter rather than the field, so the toggle also
            // re-renders every text.
            ToggleLanguageCommand = new RelayCommand(_ => IsEnglish = !IsEnglish);
        }

        public RelayCommand PrimaryActionCommand { get; }
        public RelayCommand DismissCommand { get; }
        public RelayCommand ToggleLanguageCommand { get; }

        public bool IsEnglish
        {
            get => _isEnglish;
            set
            {
                // Returning early on an unchanged value skips the full Apply replay and its
                // notifications.
                if (_isEnglish == value)
                    return;

                _isEnglish = value;
                OnPropertyChanged(nameof(IsEnglish));
                OnPropertyChanged(nameof(LanguageToggleText));
                // Replays the stored presentation in the new language. Before any Apply, _current
                // is null and this returns at once.
                Apply(_current);
            }
        }

        public string LanguageToggleText => _isEnglish ? "Tiếng Việt" : "English";
        public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
        public string VersionText { get => _versionText; private set => Set(ref _versionText, value); }
        public string Headline { get => _headline; private set => Set(ref _headline, value); }
        public string Message { get => _message; private set => Set(ref _message, value); }
        public string ChannelNotice { get => _channelNotice; private set => Set(ref _channelNotice, value); }
        public string InfoLabel { get => _infoLabel; private set => Set(ref _infoLabel, value); }
        public string ReleaseNotes { get => _releaseNotes; private set => Set(ref _releaseNotes, value); }
        public string ProgressLabel { get => _progressLabel; private set => Set(ref _progressLabel, value); }

        public double ProgressPercent
        {
            get => _progressPercent;
            private set => Set(ref _progressPercent, value);
        }

        /// <summary>
        /// This is computed, so Set never notifies for it. Apply raises it by name instead.
        /// </summary>
        public double ProgressWidth => ProgressTrackWidth * ProgressPercent / 100d;
        public bool ShowProgress { get => _showProgress; private set => Set(ref _showProgress, value); }
        public bool ShowChannelNotice { get => _showChannelNotice; private set => Set(ref _showChannelNotice, value); }
        public bool ShowReleaseNotes { get => _showReleaseNotes; private set => Set(ref _showReleaseNotes, value); }
        public bool ShowRevitWarning { get => _showRevitWarning; private set => Set(ref _showRevitWarning, value); }
        public bool ShowActions { get => _showActions; private set => Set(ref _showActions, value); }
        public bool IsPrimaryActionEnabled { get => _isPrimaryActionEnabled; private set => Set(ref _isPrimaryActionEnabled, value); }
        public string PrimaryActionText { get => _primaryActionText; private set => Set(ref _primaryActionText, value); }
        public string SecondaryActionText { get => _secondaryActionText; private set => Set(ref _secondaryActionText, value); }
        public string RevitWarningTitle { get => _revitWarningTitle; private set => Set(ref _revitWarningTitle, value); }
        public string RevitWarningBody { get => _revitWarningBody; private set => Set(ref _revitWarningBody, value); }

        public void Apply(UpdatePopupPresentation presentation)
        {
            // A null presentation leaves both the displayed state and the stored _current
            // untouched.
            if (presentation == null)
                return;

            _current = presentation;
            // The language is read once, so every text in this pass comes from the same language.
            var english = _isEnglish;
            StatusText = GetStatusText(presentation.State, english);
            // Blank or whitespace versions yield an empty string rather than a bare "v".
            VersionText = string.IsNullOrWhiteSpace(presentation.Version) ? string.Empty : "v" + presentation.Version;
            Headline = presentation.Headline.Get(english);
            Message = presentation.Message.Get(english);
            ChannelNotice = presentation.ChannelNotice.Get(english);
            // An empty info label falls back to a built-in caption in the current language.
            InfoLabel = presentation.InfoLabel.IsEmpty ? (english ? "What's new" : "Điểm mới") : presentation.InfoLabel.Get(english);
            ReleaseNotes = presentation.ReleaseNotes.Get(english);
            ProgressLabel = presentation.ProgressLabel.Get(english);
            // The value is clamped to 0..100, so 130 shows as 100 and -5 as 0. This keeps
            // ProgressWidth within the track.
            ProgressPercent = Math.Max(0d, Math.Min(100d, presentation.ProgressPercent));
            ShowProgress = presentation.ShowProgress;
            ShowChannelNotice = presentation.ShowChannelNotice;
            // Derived from the already resolved ReleaseNotes, so it must come after that
            // assignment. Notes that are only whitespace hide the section.
            ShowReleaseNotes = !string.IsNullOrWhiteSpace(ReleaseNotes);
            ShowRevitWarning = presentation.ShowRevitWarning;
            ShowActions = presentation.ShowActions;
            IsPrimaryActionEnabled = presentation.IsPrimaryActionEnabled;
            PrimaryActionText = presentation.PrimaryActionText.Get(english);
            SecondaryActionText = presentation.SecondaryActionText.Get(english);
            RevitWarningTitle = english ? "Revit is running" : "Revit đang mở";
            RevitWarningBody = english ? "Save your work before GARVORO asks Revit to close." : "Lưu công việc trước khi GARVORO yêu cầu Revit đóng.";
            // Asks WPF to re-query command state after the enabled flag may have changed.
            PrimaryActionCommand.RaiseCanExecuteChanged();
            // Raised explicitly on every Apply because ProgressWidth has no setter of its own.
            OnPropertyChanged(nameof(ProgressWidth));
        }

        private static string GetStatusText(UpdatePopupState state, bool english)
        {
            switch (state)
            {
                case UpdatePopupState.Downloading:
                    return english ? "Updating" : "Đang cập nhật";
                case UpdatePopupState.WaitingForRevit:
                    return english ? "Waiting for Revit" : "Chờ Revit đóng";
                case UpdatePopupState.Complete:
                    return english ? "Done" : "Hoàn tất";
                // Every state other than the three above shows the update-available text.
                default:
                    return english ? "Update available" : "Sẵn sàng cập nhật";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Uses object.Equals, so strings compare by content and value types by value. Equal
            // values raise nothing.
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
