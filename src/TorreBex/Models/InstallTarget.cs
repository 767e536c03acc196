/*
 * Wraps one detected Revit year as a checkbox row: IsSelected and InstallStatus raise
 * PropertyChanged on every set, while DisplayName and CanSelect are recomputed from RevitInfo on
 * each read, so RevitInfo must be set before either is bound.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorreBex.Models
{
    /// <summary>
    /// Đại diện cho một Revit target trong UI (checkbox + status).
    /// Implement INotifyPropertyChanged để TwoWay binding hoạt động.
    /// </summary>
    public class InstallTarget : INotifyPropertyChanged
    {
        public RevitInstallInfo RevitInfo { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        private PhaseStatus _installStatus;
        public PhaseStatus InstallStatus
        {
            get => _installStatus;
            set { _installStatus = value; OnPropertyChanged(); }
        }

        public string DisplayName => $"Revit {RevitInfo.Year}";
        /// <summary>
        /// A year stays selectable when Revit is present or when only the add-in's manifest or DLL
        /// remains, so leftovers can still be handled after Revit itself is removed.
        /// </summary>
        public bool CanSelect => RevitInfo.IsRevitInstalled || RevitInfo.IsAddinInstalled;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
