/*
 * Represents one year column of a matrix line and holds every manifest row of that add-in for that
 * year, possibly none. Selection and check state are derived from the rows on each read, and
 * setting IsChecked pushes the value to the selectable rows. The owning line listens for this
 * cell's IsChecked event to update its own tri-state box.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TorreBex.Models;

namespace TorreBex.ViewModels
{
    internal sealed class AddinYearCellViewModel : INotifyPropertyChanged
    {
        private bool _english;

        public AddinYearCellViewModel(string year, IReadOnlyList<AddinRowViewModel> rows, bool english)
        {
            Year = year;
            // A null list becomes empty so that Exists and the other getters need no null checks.
            Rows = rows ?? new List<AddinRowViewModel>();
            _english = english;
        }

        public string Year { get; }

        public IReadOnlyList<AddinRowViewModel> Rows { get; }

        public AddinRowViewModel? Row => Rows.Count > 0 ? Rows[0] : null;

        public bool Exists => Rows.Count > 0;

        public bool CanSelect => Rows.Any(row => row.CanSelect);

        public bool IsChecked
        {
            // The cell reads as checked when any row is checked, so a cell with two rows and one
            // of them checked reads true.
            get => Rows.Any(row => row.IsChecked);
            set
            {
                var changed = false;
                // Locked rows are skipped, and the event fires only if some row actually changed,
                // so the line does not re-raise AllChecked for sets that change nothing.
                foreach (var row in Rows.Where(row => row.CanSelect))
                {
                    if (row.IsChecked == value)
                    {
                        continue;
                    }

                    row.IsChecked = value;
                    changed = true;
                }

                if (changed)
                {
                    OnPropertyChanged();
                }
            }
        }

        public string Tooltip
        {
            get
            {
                if (Rows.Count == 0)
                {
                    return Text("Không có bản cho Revit " + Year, "No build for Revit " + Year);
                }

                // Two lines per row: the year, status and source, then the manifest path.
                return string.Join(
                    System.Environment.NewLine,
                    Rows.Select(row => "Revit " + Year + " — " + row.StatusText + " · " + row.SourceText
                        + System.Environment.NewLine + row.ManifestPath));
            }
        }

        /// <summary>
        /// Dimmed only when the cell has rows and all of them are disabled; an empty cell stays
        /// fully opaque.
        /// </summary>
        public double CellOpacity => Exists && Rows.All(row => row.Model.IsDisabled) ? 0.45 : 1;

        public void ApplyLanguage(bool english)
        {
            if (_english == english)
            {
                return;
            }

            _english = english;
            // Only Tooltip carries localized text on the cell itself.
            OnPropertyChanged(nameof(Tooltip));
        }

        public void RefreshState()
        {
            OnPropertyChanged(nameof(IsChecked));
            OnPropertyChanged(nameof(Tooltip));
            OnPropertyChanged(nameof(CellOpacity));
        }

        private string Text(string vi, string en) => new LocalizedText(vi, en).Get(_english);

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
