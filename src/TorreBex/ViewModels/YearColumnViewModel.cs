/*
 * Header view model for one year column that keeps no check state of its own. Reading and
 * bulk-setting the column's check state go through delegates supplied by the owner, keyed by Year.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorreBex.ViewModels
{
    internal sealed class YearColumnViewModel : INotifyPropertyChanged
    {
        private readonly Func<string, bool?> _readState;
        private readonly Action<string, bool> _setAll;

        public YearColumnViewModel(string year, Func<string, bool?> readState, Action<string, bool> setAll)
        {
            Year = year;
            _readState = readState;
            _setAll = setAll;
        }

        public string Year { get; }

        public bool? AllChecked
        {
            get => _readState(Year);
            set
            {
                // A null from an indeterminate box is passed on as false.
                _setAll(Year, value == true);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The owner calls this after cells change so the header re-reads its state through the
        /// delegate.
        /// </summary>
        public void Refresh() => OnPropertyChanged(nameof(AllChecked));

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
