/*
 * Holds what the completion screen shows after installation. This includes a success flag that
 * drives the headline and icon, free body text, per-year result rows, and close and retry commands
 * supplied by the owner. The headline can be overridden; otherwise it is chosen from IsSuccess.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace TorreBex.ViewModels
{
    /// <summary>
    /// Per-Revit install outcome displayed on the completion step.
    /// </summary>
    public class InstallResultRow
    {
        public string RevitYear { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// A check mark for success and a cross for failure.
        /// </summary>
        public string Icon => Success ? "✓" : "×";
    }

    /// <summary>
    /// Completion screen after the install pipeline finishes (success or failure).
    /// </summary>
    public class CompleteStepViewModel : INotifyPropertyChanged
    {
        private bool _isSuccess;
        private string _headlineText = string.Empty;
        private string _bodyText = string.Empty;

        public ObservableCollection<InstallResultRow> Results { get; } = new ObservableCollection<InstallResultRow>();

        public bool IsSuccess
        {
            get => _isSuccess;
            set
            {
                // There is no equality check, so every set raises events, including for
                // HeadlineText and StatusIcon, which derive from this flag.
                _isSuccess = value;
                OnPropertyChanged(nameof(IsSuccess));
                OnPropertyChanged(nameof(HeadlineText));
                OnPropertyChanged(nameof(StatusIcon));
            }
        }

        public string HeadlineText
        {
            get
            {
                // An override that is null, empty or whitespace falls back to the default
                // Vietnamese headline for the current IsSuccess.
                if (!string.IsNullOrWhiteSpace(_headlineText))
                {
                    return _headlineText;
                }

                return IsSuccess ? "Cài đặt thành công" : "Cài đặt thất bại";
            }
            set
            {
                _headlineText = value;
                OnPropertyChanged(nameof(HeadlineText));
            }
        }

        public string StatusIcon => IsSuccess ? "✓" : "!";

        public string BodyText
        {
            get => _bodyText;
            set
            {
                _bodyText = value;
                OnPropertyChanged(nameof(BodyText));
            }
        }

        /// <summary>
        /// These setters raise no change event, so the commands must be assigned before the view
        /// reads them.
        /// </summary>
        public ICommand CloseCommand { get; set; }
        public ICommand RetryCommand { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
