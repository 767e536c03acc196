/*
 * Groups several per-manifest row view models of one add-in into a single grid line, with one cell
 * per requested year. It turns their combined state into a tri-state selection, a size, a status
 * and tooltip text. The constructor splits the rows into AddinYearCellViewModel cells by matching
 * RevitYear, then listens to each cell so that a cell's IsChecked change is re-announced as
 * AllChecked. The combined text properties read every row in Rows, including rows whose year
 * matches no column. The owner calls ApplyLanguage after a language switch and RefreshState after
 * operations change the underlying models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TorreBex.Models;

namespace TorreBex.ViewModels
{
    /// <summary>
    /// One result row = all manifests of the same add-in, across Revit years.
    /// </summary>
    internal sealed class AddinMatrixRowViewModel : INotifyPropertyChanged
    {
        private bool _english;

        public AddinMatrixRowViewModel(
            IEnumerable<AddinRowViewModel> rows,
            IReadOnlyList<string> years,
            bool english)
        {
            _english = english;
            // Null input is treated as empty and null entries are dropped; a line left with no
            // rows is rejected, which lets later code read Rows[0] without checks.
            var list = (rows ?? Enumerable.Empty<AddinRowViewModel>()).Where(x => x != null).ToList();
            if (list.Count == 0)
            {
                throw new ArgumentException("Không có manifest nào cho dòng này.", nameof(rows));
            }

            Rows = list;
            // Header values come from the first row only; the other rows' names are not consulted.
            DisplayName = list[0].DisplayName;
            VendorName = list[0].VendorName;
            SourceTag = list[0].SourceTag;

            // Year matching ignores case; a year with no matching rows yields an empty cell, and a
            // year repeated in years yields two cells over the same rows.
            Cells = years.Select(year => new AddinYearCellViewModel(
                    year,
                    list.Where(row => string.Equals(row.RevitYear, year, StringComparison.OrdinalIgnoreCase)).ToList(),
                    english))
                .ToList();

            foreach (var cell in Cells)
            {
                // Only cell-level IsChecked changes arrive here; a row checked directly on its own
                // view model is not seen until RefreshState raises AllChecked.
                cell.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(AddinYearCellViewModel.IsChecked))
                    {
                        OnPropertyChanged(nameof(AllChecked));
                    }
                };
            }
        }

        /// <summary>
        /// Tri-state summary over selectable cells only: with three selectable cells of which two
        /// are checked, the getter returns null, and with none selectable it returns false. A cell
        /// counts as checked when any of its rows is.
        /// </summary>
        public bool? AllChecked
        {
            get
            {
                var selectable = Cells.Where(cell => cell.CanSelect).ToList();
                if (selectable.Count == 0)
                {
                    return false;
                }

                if (selectable.All(cell => cell.IsChecked))
                {
                    return true;
                }

                if (selectable.All(cell => !cell.IsChecked))
                {
                    return false;
                }

                return null;
            }
            set
            {
                // Both false and null (indeterminate) clear every selectable cell; only true
                // checks them.
                var next = value == true;
                foreach (var cell in Cells.Where(cell => cell.CanSelect))
                {
                    cell.IsChecked = next;
                }

                OnPropertyChanged();
            }
        }

        public bool CanSelectAll => Cells.Any(cell => cell.CanSelect);

        public IReadOnlyList<AddinRowViewModel> Rows { get; }

        public IReadOnlyList<AddinYearCellViewModel> Cells { get; }

        public string DisplayName { get; }

        public string VendorName { get; }

        public string SourceTag { get; private set; }

        /// <summary>
        /// Joins each row's own search text, so a match on any manifest of the add-in matches the
        /// whole line.
        /// </summary>
        public string SearchHaystack
            => string.Join(
                " ",
                Rows.Select(row => row.SearchHaystack));

        /// <summary>
        /// Years are sorted as strings in descending order, so "2025" is listed before "2024"; each
        /// line shows the year, the localized source and the manifest path.
        /// </summary>
        public string PathTooltip
            => string.Join(
                Environment.NewLine,
                Rows.OrderByDescending(row => row.RevitYear, StringComparer.OrdinalIgnoreCase)
                    .Select(row => row.RevitYear + " · " + row.SourceText + ": " + row.ManifestPath));

        public string SizeText
        {
            get
            {
                // Sizes of all rows are summed: 500 + 700 = 1200 bytes falls in the KB branch as
                // 1200 / 1024 ≈ 1.17 and prints "1.2 KB", while a total of zero or less prints a
                // dash. The number format follows the current culture.
                var bytes = Rows.Sum(row => row.Model.SizeBytes);
                if (bytes <= 0)
                {
                    return "—";
                }

                if (bytes < 1024)
                {
                    return bytes.ToString("0") + " B";
                }

                if (bytes < 1024 * 1024)
                {
                    return (bytes / 1024.0).ToString("0.0") + " KB";
                }

                if (bytes < 1024L * 1024 * 1024)
                {
                    return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
                }

                return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
            }
        }

        public string StatusText
        {
            get
            {
                // Each of the first four labels applies only when every row shares the flag; a mix
                // falls through to the disabled count.
                if (Rows.All(row => row.Model.IsGarvoro))
                {
                    return Text("Được bảo vệ", "Protected");
                }

                if (Rows.All(row => row.Model.IsProtected))
                {
                    return Text("Chỉ xem", "Read-only");
                }

                if (Rows.All(row => row.Model.HasManifestError))
                {
                    return Text("Lỗi manifest", "Manifest error");
                }

                if (Rows.All(row => row.Model.Source != AddinSourceKind.Bundle && !row.Model.CanDeleteAssemblyFolder
                    && row.Model.ExternalAssemblyFolders.Count > 0))
                {
                    return Text("Chỉ gỡ đăng ký", "Registration only");
                }

                // For example, 1 disabled row out of 3 gives "1/3 off" in English.
                var disabled = Rows.Count(row => row.Model.IsDisabled);
                if (disabled == 0)
                {
                    return Text("Đang bật", "Enabled");
                }

                if (disabled == Rows.Count)
                {
                    return Text("Đã tạm tắt", "Disabled");
                }

                return Text("Tắt " + disabled + "/" + Rows.Count, disabled + "/" + Rows.Count + " off");
            }
        }

        /// <summary>
        /// Does nothing when the language is unchanged. SourceTag is re-read from the first row
        /// because it is stored rather than computed; the other notified properties are computed on
        /// each read.
        /// </summary>
        public void ApplyLanguage(bool english)
        {
            if (_english == english)
            {
                return;
            }

            _english = english;
            foreach (var cell in Cells)
            {
                cell.ApplyLanguage(english);
            }

            foreach (var row in Rows)
            {
                row.ApplyLanguage(english);
            }

            SourceTag = Rows[0].SourceTag;
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(SourceTag));
            OnPropertyChanged(nameof(PathTooltip));
        }

        /// <summary>
        /// Re-announces every model-derived property of the line and its cells so bindings re-read
        /// them after an operation; nothing is recomputed here, since the getters read the models
        /// live.
        /// </summary>
        public void RefreshState()
        {
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(SizeText));
            foreach (var cell in Cells)
            {
                cell.RefreshState();
            }

            OnPropertyChanged(nameof(AllChecked));
        }

        /// <summary>
        /// Passes both texts and the current language flag to LocalizedText.
        /// </summary>
        private string Text(string vi, string en) => new LocalizedText(vi, en).Get(_english);

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
