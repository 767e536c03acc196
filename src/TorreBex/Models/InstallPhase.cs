using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorreBex.Models
{
    /// <summary>Một bước trong màn hình tiến trình, có thể chứa các bước con (ví dụ mỗi năm Revit).</summary>
    public class InstallPhase : INotifyPropertyChanged
    {
        private PhaseStatus _status;

        public string Label { get; set; }

        public PhaseStatus Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(); }
        }

        public ObservableCollection<InstallPhase> SubPhases { get; } = new ObservableCollection<InstallPhase>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
