/*
 * Represents one entry of a release picker: flags, a version string and an optional release
 * record, with the text shown for it built on demand. Only RefreshDisplay updates DisplayText, so
 * callers must rerun it after changing the other properties or the language.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using TorreBex.Services;

namespace TorreBex.ViewModels
{
    public sealed class ReleaseSelectionItem : INotifyPropertyChanged
    {
        private string _displayText;

        public bool IsLatest { get; set; }

        public bool IsPending { get; set; }

        public ApprovedRelease Release { get; set; }

        public string Version { get; set; }

        public string DisplayText
        {
            get => _displayText;
            private set
            {
                // An unchanged text, compared ordinally, raises no notification.
                if (string.Equals(_displayText, value, StringComparison.Ordinal))
                    return;
                _displayText = value;
                OnPropertyChanged(nameof(DisplayText));
            }
        }

        internal void RefreshDisplay(bool isVietnamese)
        {
            // IsLatest wins over IsPending. Neither of these branches reads Release, so latest and
            // beta entries can leave it null.
            if (IsLatest)
            {
                DisplayText = (isVietnamese ? "Mới nhất" : "Latest") + " (v" + Version + ")";
                return;
            }

            if (IsPending)
            {
                DisplayText = (isVietnamese ? "Thử nghiệm (Beta) — v" : "Beta (testing) — v") + Version;
                return;
            }

            // Only plain historical entries touch Release. The publish date is formatted
            // day/month/year with the invariant culture, so the layout does not follow the
            // machine's regional settings.
            DisplayText = "v" + Version + " — " +
                          Release.PublishedAt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
