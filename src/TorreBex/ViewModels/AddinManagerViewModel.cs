/*
 * View model for a WPF window that scans installed Revit add-ins, shows them as a year-grouped
 * list and as an add-in-by-year check matrix, and disables, re-enables or uninstalls the checked
 * ones. Activate starts a two-second Revit process poll and triggers RescanSafeAsync, which clears
 * every collection and lets LoadSafeAsync run the scanner off the UI thread and rebuild rows, year
 * filters and matrix. The user checks cells, then PrimaryActionSafeAsync either opens the
 * uninstall confirmation or runs a disable/enable pass. RunOperationSafeAsync then calls the
 * manager service with progress and cancellation, and ApplyResults fills Results. The IsBusy,
 * IsConfirmation and IsResult flags together pick which panel is visible, and a running Revit
 * process blocks every file operation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TorreBex.Models;
using TorreBex.Services;

namespace TorreBex.ViewModels
{
    /// <summary>
    /// Owns a DispatcherTimer and a CancellationTokenSource and subscribes to each row's
    /// PropertyChanged, so the owner must call Dispose to stop polling, cancel any running
    /// operation and detach those handlers.
    /// </summary>
    internal sealed class AddinManagerViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Status text pair given to ApplySkipped for rows that were checked for disabling but were
        /// already disabled.
        /// </summary>
        internal const string SkippedMessageVi = "Đã ở trạng thái này rồi — bỏ qua.";
        internal const string SkippedMessageEn = "Already in this state - skipped.";

        private readonly AddinScannerService _scanner;
        private readonly AddinManagerService _manager;
        private readonly Action _close;
        /// <summary>
        /// Polls for a Revit process every two seconds at Background priority; it only runs between
        /// Activate and Deactivate or Dispose.
        /// </summary>
        private readonly DispatcherTimer _revitTimer;
        /// <summary>
        /// Replaced for each operation, with the previous source disposed first;
        /// StopOperationCommand cancels whichever one is current.
        /// </summary>
        private CancellationTokenSource _operationCancellation;
        private bool _disposed;

        private bool _isEnglish;
        private bool _isRemoveMode;
        private bool _isBusy;
        private bool _isConfirmation;
        private bool _isResult;
        private bool _isRevitRunning;
        private bool _includeRevitProduct;
        /// <summary>
        /// Defaults to on and is read only by the uninstall branch of RunOperationSafeAsync.
        /// </summary>
        private bool _createBackup = true;
        private string _searchText;
        private string _progressItem;
        private string _progressDetail;
        private double _progressValue;
        private string _bannerMessage;
        private OperationKind _lastOperation;
        private List<AddinRowViewModel> _lastOperationRows = new List<AddinRowViewModel>();
        /// <summary>
        /// Rows already disabled when a disable pass starts; PrimaryActionSafeAsync fills it,
        /// ApplyResults reports them as skipped, and RunOperationSafeAsync's finally block empties
        /// it again.
        /// </summary>
        private List<AddinRowViewModel> _skippedRows = new List<AddinRowViewModel>();
        private YearFilterOption _selectedYear;
        /// <summary>
        /// Set when any operation result succeeds, so Activate or BackToList knows the on-disk
        /// state changed and rescans.
        /// </summary>
        private bool _needsRescan;
        /// <summary>
        /// Cleared every time the confirmation panel opens, so the user must tick the
        /// acknowledgement again before each uninstall.
        /// </summary>
        private bool _removalAcknowledged;

        /// <summary>
        /// The close callback is only invoked by CloseCommand. Using the default collection views
        /// means the filters, grouping and sorting apply to every control bound to Rows or
        /// MatrixRows.
        /// </summary>
        public AddinManagerViewModel(Action close)
        {
            _scanner = new AddinScannerService();
            _manager = new AddinManagerService();
            _close = close;
            Rows = new ObservableCollection<AddinRowViewModel>();
            Results = new ObservableCollection<AddinRowViewModel>();
            YearFilters = new ObservableCollection<YearFilterOption>();
            MatrixRows = new ObservableCollection<AddinMatrixRowViewModel>();
            YearColumns = new ObservableCollection<YearColumnViewModel>();
            // The matrix filter looks only at search text, while the list filter also applies the
            // selected year.
            MatrixView = CollectionViewSource.GetDefaultView(MatrixRows);
            MatrixView.Filter = FilterMatrixRow;
            // Grouping by RevitYear and sorting years descending, then names ascending, puts the
            // newest Revit version first, with its add-ins alphabetised.
            AddinsView = CollectionViewSource.GetDefaultView(Rows);
            AddinsView.Filter = FilterRow;
            AddinsView.GroupDescriptions.Add(new PropertyGroupDescription("RevitYear"));
            AddinsView.SortDescriptions.Add(new SortDescription(
                "RevitYear",
                ListSortDirection.Descending));
            AddinsView.SortDescriptions.Add(new SortDescription(
                "DisplayName",
                ListSortDirection.Ascending));

            // Most CanExecute predicates read IsBusy and the other state flags; RefreshCommands
            // asks WPF to re-query them whenever those change.
            ToggleLanguageCommand = new RelayCommand(_ => IsEnglish = !IsEnglish);
            ToggleRemoveModeCommand = new RelayCommand(_ => ToggleRemoveMode(), _ => !IsBusy);
            TemporaryModeCommand = new RelayCommand(_ => SetRemoveMode(false), _ => !IsBusy);
            RemoveModeCommand = new RelayCommand(_ => SetRemoveMode(true), _ => !IsBusy);
            SelectYearCommand = new RelayCommand(o => SelectYear(o as YearFilterOption), _ => !IsBusy);
            // Availability is based on Rows, but SelectAll itself acts on the filtered matrix
            // cells.
            SelectAllCommand = new RelayCommand(_ => SelectAll(), _ => !IsBusy &&
                Rows.Any(x => x.CanSelect));
            ClearSelectionCommand = new RelayCommand(_ => ClearSelection(), _ => SelectedCount > 0 && !IsBusy);
            // The async lambdas await methods that catch their own exceptions, so a failure ends
            // up in the banner rather than escaping the command.
            RescanCommand = new RelayCommand(async _ => await RescanSafeAsync(), _ => !IsBusy);
            // Cancelling only signals the token handed to the manager; the result appears as an
            // OperationCanceledException inside RunOperationSafeAsync.
            StopOperationCommand = new RelayCommand(_ => _operationCancellation?.Cancel(),
                _ => IsBusy && _operationCancellation != null);
            PrimaryActionCommand = new RelayCommand(async _ => await PrimaryActionSafeAsync(), _ => CanStartOperation);
            // Requires the confirmation panel to be showing and the acknowledgement box to be
            // ticked.
            ConfirmRemoveCommand = new RelayCommand(async _ => await ConfirmRemoveSafeAsync(),
                _ => IsConfirmation && !IsBusy && RemovalAcknowledged);
            CancelConfirmationCommand = new RelayCommand(_ => IsConfirmation = false, _ => !IsBusy);
            // Enabled only on the results panel and only while at least one row failed without
            // being marked skipped.
            RetryFailedCommand = new RelayCommand(async _ => await RetryFailedSafeAsync(),
                _ => IsResult && Results.Any(x => !x.OperationOk && !x.IsSkipped) && !IsBusy);
            // Available only once the manager has recorded a backup path.
            OpenBackupCommand = new RelayCommand(
                _ => OpenPath(_manager.LastBackupPath, selectFile: true),
                _ => !string.IsNullOrWhiteSpace(_manager.LastBackupPath));
            OpenLogCommand = new RelayCommand(_ => OpenPath(_manager.LogPath, selectFile: false));
            BackToListCommand = new RelayCommand(_ => BackToList(), _ => !IsBusy);
            CloseCommand = new RelayCommand(_ => _close?.Invoke());

            // Created stopped; Activate starts it and runs CheckRevit at once so the gate is
            // correct before the first tick.
            _revitTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _revitTimer.Tick += OnRevitTimerTick;
        }

        public ObservableCollection<AddinRowViewModel> Rows { get; }
        public ObservableCollection<AddinRowViewModel> Results { get; }
        public ObservableCollection<YearFilterOption> YearFilters { get; }
        public ObservableCollection<AddinMatrixRowViewModel> MatrixRows { get; }
        public ObservableCollection<YearColumnViewModel> YearColumns { get; }
        public ICollectionView MatrixView { get; }
        public ICollectionView AddinsView { get; }
        public ICommand ToggleLanguageCommand { get; }
        public ICommand ToggleRemoveModeCommand { get; }
        public ICommand TemporaryModeCommand { get; }
        public ICommand RemoveModeCommand { get; }
        public ICommand SelectYearCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand ClearSelectionCommand { get; }
        public ICommand RescanCommand { get; }
        public ICommand StopOperationCommand { get; }
        public ICommand PrimaryActionCommand { get; }
        public ICommand ConfirmRemoveCommand { get; }
        public ICommand CancelConfirmationCommand { get; }
        public ICommand RetryFailedCommand { get; }
        public ICommand OpenBackupCommand { get; }
        public ICommand OpenLogCommand { get; }
        public ICommand BackToListCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>
        /// Pushes the new language into every row, year filter and matrix row, then re-raises all
        /// computed text properties, because they are rebuilt on each read.
        /// </summary>
        public bool IsEnglish
        {
            get => _isEnglish;
            set
            {
                // Set returns false when the value is unchanged, which skips the whole
                // relocalisation pass.
                if (!Set(ref _isEnglish, value)) return;
                foreach (AddinRowViewModel row in Rows) row.ApplyLanguage(value);
                foreach (YearFilterOption yearFilter in YearFilters) yearFilter.ApplyLanguage(value);
                foreach (AddinMatrixRowViewModel matrixRow in MatrixRows) matrixRow.ApplyLanguage(value);
                RaiseLocalizedProperties();
            }
        }

        /// <summary>
        /// Only the mode toggle methods change this; the button style key depends on it, so that
        /// key is raised as well.
        /// </summary>
        public bool IsRemoveMode
        {
            get => _isRemoveMode;
            private set
            {
                if (!Set(ref _isRemoveMode, value)) return;
                RaiseLocalizedProperties();
                OnPropertyChanged(nameof(PrimaryButtonStyleKey));
            }
        }

        /// <summary>
        /// Each change of a state flag re-raises the derived panel flags and the command
        /// availability through RaiseState.
        /// </summary>
        public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) RaiseState(); } }
        public bool IsConfirmation { get => _isConfirmation; private set { if (Set(ref _isConfirmation, value)) RaiseState(); } }
        public bool IsResult { get => _isResult; private set { if (Set(ref _isResult, value)) RaiseState(); } }
        public bool IsRevitRunning { get => _isRevitRunning; private set { if (Set(ref _isRevitRunning, value)) RaiseState(); } }
        /// <summary>
        /// The list panel shows only when no other panel is active. For example, opening the
        /// confirmation makes IsListState false, which also makes CanStartOperation false.
        /// </summary>
        public bool IsListState => !IsBusy && !IsConfirmation && !IsResult;
        public bool IsEmpty => IsListState && Rows.Count == 0;
        public bool ShowTable => IsListState && Rows.Count > 0;

        public bool CreateBackup
        {
            get => _createBackup;
            set => Set(ref _createBackup, value);
        }

        public bool IncludeRevitProduct
        {
            get => _includeRevitProduct;
            set
            {
                // While busy the new value is stored without a rescan; the next scan reads it. The
                // discarded task cannot throw because RescanSafeAsync catches everything.
                if (!Set(ref _includeRevitProduct, value) || IsBusy) return;
                _ = RescanSafeAsync();
            }
        }

        public bool RemovalAcknowledged
        {
            get => _removalAcknowledged;
            set
            {
                // Command availability is refreshed because ConfirmRemoveCommand's predicate reads
                // this flag.
                if (Set(ref _removalAcknowledged, value)) RefreshCommands();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Both views are refreshed because both filters read SearchText.
                if (Set(ref _searchText, value))
                {
                    AddinsView.Refresh();
                    MatrixView.Refresh();
                }
            }
        }

        public string ProgressItem { get => _progressItem; private set => Set(ref _progressItem, value); }
        public string ProgressDetail { get => _progressDetail; private set => Set(ref _progressDetail, value); }
        public double ProgressValue { get => _progressValue; private set => Set(ref _progressValue, value); }
        public string BannerMessage { get => _bannerMessage; private set => Set(ref _bannerMessage, value); }

        /// <summary>
        /// Keeps IsSelected true only on the current option by clearing the old one and setting the
        /// new one. Only AddinsView is refreshed, since the matrix filter ignores the year.
        /// </summary>
        public YearFilterOption SelectedYear
        {
            get => _selectedYear;
            private set
            {
                // Reference comparison, so re-selecting the same option object does nothing.
                if (ReferenceEquals(_selectedYear, value)) return;
                if (_selectedYear != null) _selectedYear.IsSelected = false;
                _selectedYear = value;
                if (_selectedYear != null) _selectedYear.IsSelected = true;
                OnPropertyChanged(nameof(SelectedYear));
                AddinsView.Refresh();
            }
        }

        /// <summary>
        /// Counts checked rows across all of Rows, including rows hidden by the filters, and walks
        /// the whole list on each read.
        /// </summary>
        public int SelectedCount => Rows.Count(x => x.IsChecked);
        /// <summary>
        /// Combines every gate on starting an operation: idle, no Revit process, something checked,
        /// and the list panel showing.
        /// </summary>
        public bool CanStartOperation => !IsBusy && !IsRevitRunning && SelectedCount > 0 && IsListState;
        public string PrimaryButtonStyleKey => IsRemoveMode ? "Remove" : "Primary";

        /// <summary>
        /// Does nothing after Dispose. It rescans when nothing has been loaded yet or when an
        /// earlier operation changed files.
        /// </summary>
        public void Activate()
        {
            if (_disposed) return;
            CheckRevit();
            _revitTimer.Start();
            if (Rows.Count == 0 || _needsRescan) _ = RescanSafeAsync();
        }

        /// <summary>
        /// Only stops polling; rows and selection stay as they are for the next Activate.
        /// </summary>
        public void Deactivate()
        {
            _revitTimer.Stop();
        }

        /// <summary>
        /// Fills Rows from a scanner run. The IsBusy guard makes a second call while a scan or an
        /// operation runs return without doing anything.
        /// </summary>
        private async Task LoadSafeAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            BannerMessage = null;
            ProgressDetail = T("Đang quét add-in đã cài", "Scanning installed add-ins");
            try
            {
                // The option is copied to a local before Task.Run so the background scan does not
                // read view-model state.
                bool includeProduct = IncludeRevitProduct;
                // The scan runs on the thread pool; the await resumes on the UI thread, which is
                // required because the collections below are bound to WPF controls.
                List<InstalledAddin> addins = await Task.Run(() => _scanner.Scan(includeProduct));
                Rows.Clear();
                foreach (InstalledAddin addin in addins)
                {
                    var row = new AddinRowViewModel(addin, IsEnglish);
                    row.PropertyChanged += OnRowPropertyChanged;
                    Rows.Add(row);
                }
                // Year filters and matrix are both derived from the freshly filled Rows, so they
                // must be rebuilt after the loop.
                RebuildYearFilters();
                RebuildMatrix();
                // Cleared only on success; after a failed scan the flag keeps its value, and Rows
                // is left with whatever was added before the error.
                _needsRescan = false;
                AddinsView.Refresh();
                OnPropertyChanged(nameof(Subtitle));
            }
            catch (Exception ex)
            {
                // The banner shows just the exception message, while the log receives the full
                // exception text.
                BannerMessage = T(
                    "Không thể quét add-in: ",
                    "Could not scan add-ins: ") + ex.Message;
                _manager.WriteLog("SCAN | FAILED | " + ex);
            }
            finally
            {
                // Always clears busy, even on failure, so the list or empty panel and the commands
                // come back.
                IsBusy = false;
                RaiseState();
            }
        }

        /// <summary>
        /// A row passes when its year matches the selected year, compared case-insensitively, or
        /// when the All option is selected, and then when the trimmed search text is found in its
        /// haystack. For example, year 2024 with search " acme " keeps 2024 rows whose haystack
        /// contains "acme".
        /// </summary>
        private bool FilterRow(object value)
        {
            var row = value as AddinRowViewModel;
            if (row == null) return false;
            if (SelectedYear != null && !SelectedYear.IsAll &&
                !string.Equals(row.RevitYear, SelectedYear.Year, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Blank search text matches every row that passed the year check.
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            string query = SearchText.Trim();
            return Contains(row.SearchHaystack, query);
        }

        /// <summary>
        /// A null haystack never matches; the comparison uses the current culture and ignores case.
        /// </summary>
        private static bool Contains(string value, string query)
        {
            return value != null && value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Toggles over the selectable cells of matrix rows that pass the search filter: if any is
        /// unchecked all become checked, otherwise all are unchecked. For example, with 2 of 3
        /// checked one press checks all 3 and the next clears them.
        /// </summary>
        private void SelectAll()
        {
            List<AddinYearCellViewModel> cells = MatrixView.Cast<AddinMatrixRowViewModel>()
                .SelectMany(row => row.Cells)
                .Where(cell => cell.CanSelect)
                .ToList();
            bool check = cells.Any(cell => !cell.IsChecked);
            foreach (AddinYearCellViewModel cell in cells) cell.IsChecked = check;
            RefreshMatrixCells();
        }

        private void RebuildMatrix()
        {
            // Column years are distinct and ordered descending without regard to case, and rows
            // with a blank year get no column.
            List<string> years = Rows
                .Select(row => row.RevitYear)
                .Where(year => !string.IsNullOrWhiteSpace(year))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(year => year, StringComparer.OrdinalIgnoreCase)
                .ToList();
            YearColumns.Clear();
            foreach (string year in years)
            {
                YearColumns.Add(new YearColumnViewModel(
                    year,
                    ReadYearState,
                    SetYearChecked));
            }
            MatrixRows.Clear();
            // Rows are grouped by trimmed display name, vendor and source kind, ignoring case, so
            // one add-in installed for several Revit years becomes a single matrix row. For
            // example, "Tool" from vendor "X" in the Addins folder for 2023 and 2024 yields one
            // row with two cells.
            foreach (IGrouping<string, AddinRowViewModel> group in Rows
                .GroupBy(row => (row.DisplayName ?? string.Empty).Trim() + "|" +
                    (row.VendorName ?? string.Empty).Trim() + "|" + row.Model.Source.ToString(),
                    StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(group => group.First().DisplayName, StringComparer.CurrentCultureIgnoreCase))
            {
                // Each matrix row receives the full year list so its cells line up with
                // YearColumns.
                MatrixRows.Add(new AddinMatrixRowViewModel(group, years, IsEnglish));
            }
            MatrixView.Refresh();
        }

        private void RefreshMatrixCells()
        {
            foreach (AddinMatrixRowViewModel row in MatrixRows) row.RefreshState();
            RefreshYearColumns();
            OnPropertyChanged(nameof(SelectedCount));
        }

        private void RefreshYearColumns()
        {
            foreach (YearColumnViewModel column in YearColumns) column.Refresh();
        }

        /// <summary>
        /// Tri-state value for a year column header, computed over visible selectable cells. It
        /// returns true when all are checked, false when none are checked or there are no cells,
        /// and null when mixed; for example, 2 of 3 checked gives null.
        /// </summary>
        private bool? ReadYearState(string year)
        {
            List<AddinYearCellViewModel> cells = VisibleCells(year).ToList();
            if (cells.Count == 0) return false;
            if (cells.All(cell => cell.IsChecked)) return true;
            if (cells.All(cell => !cell.IsChecked)) return false;
            return null;
        }

        /// <summary>
        /// Only visible selectable cells of that year change, so add-ins hidden by the search keep
        /// their state.
        /// </summary>
        private void SetYearChecked(string year, bool check)
        {
            foreach (AddinYearCellViewModel cell in VisibleCells(year).ToList()) cell.IsChecked = check;
            foreach (AddinMatrixRowViewModel row in MatrixRows) row.RefreshState();
            OnPropertyChanged(nameof(SelectedCount));
        }

        /// <summary>
        /// Enumerates MatrixView, which yields only rows passing its filter. The sequence is lazy,
        /// so callers materialise it with ToList before changing check states.
        /// </summary>
        private IEnumerable<AddinYearCellViewModel> VisibleCells(string year)
        {
            return MatrixView.Cast<AddinMatrixRowViewModel>()
                .SelectMany(row => row.Cells)
                .Where(cell => cell.CanSelect &&
                    string.Equals(cell.Year, year, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Search-only filter for the matrix; the year filter does not apply here.
        /// </summary>
        private bool FilterMatrixRow(object value)
        {
            var row = value as AddinMatrixRowViewModel;
            if (row == null) return false;
            if (string.IsNullOrWhiteSpace(SearchText)) return true;
            string query = SearchText.Trim();
            return Contains(row.SearchHaystack, query);
        }

        /// <summary>
        /// Unchecks every row, including those hidden by the filters, then refreshes the matrix and
        /// column states.
        /// </summary>
        private void ClearSelection()
        {
            foreach (AddinRowViewModel row in Rows) row.IsChecked = false;
            RefreshMatrixCells();
        }

        private void SelectYear(YearFilterOption option)
        {
            if (option != null) SelectedYear = option;
        }

        /// <summary>
        /// Rebuilds the year chips with an All option first, carrying the total row count, followed
        /// by one option per distinct RevitYear, newest first.
        /// </summary>
        private void RebuildYearFilters()
        {
            // Remembers a specific year so the same chip can be reselected. Because
            // RescanSafeAsync clears SelectedYear first, a rescan always lands on All.
            string previous = SelectedYear == null || SelectedYear.IsAll ? null : SelectedYear.Year;
            YearFilters.Clear();
            YearFilters.Add(new YearFilterOption(null, Rows.Count, IsEnglish));
            foreach (IGrouping<string, AddinRowViewModel> group in Rows
                .GroupBy(row => row.RevitYear)
                .OrderByDescending(group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                YearFilters.Add(new YearFilterOption(group.Key, group.Count(), IsEnglish));
            }
            // Falls back to the All option when the remembered year no longer exists.
            SelectedYear = YearFilters.FirstOrDefault(option =>
                string.Equals(option.Year, previous, StringComparison.OrdinalIgnoreCase)) ??
                YearFilters.First();
        }

        /// <summary>
        /// Fully resets list, filters, matrix and columns before loading, so a rescan never mixes
        /// old and new rows.
        /// </summary>
        private async Task RescanSafeAsync()
        {
            try
            {
                // Handlers are detached before the rows are dropped, so old rows can no longer
                // raise selection updates.
                foreach (AddinRowViewModel row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
                Rows.Clear();
                YearFilters.Clear();
                MatrixRows.Clear();
                YearColumns.Clear();
                SelectedYear = null;
                await LoadSafeAsync();
            }
            catch (Exception ex)
            {
                HandleUnexpected(ex);
            }
        }

        /// <summary>
        /// Switching mode closes any open confirmation and clears the banner, so a confirmation
        /// never survives a mode change.
        /// </summary>
        private void ToggleRemoveMode()
        {
            IsRemoveMode = !IsRemoveMode;
            IsConfirmation = false;
            BannerMessage = null;
        }

        /// <summary>
        /// No-op when already in the requested mode.
        /// </summary>
        private void SetRemoveMode(bool remove)
        {
            if (IsRemoveMode != remove) ToggleRemoveMode();
        }

        private async Task PrimaryActionSafeAsync()
        {
            try
            {
                if (!CanStartOperation) return;
                // Checks again just before acting, because the timer reading may be up to two
                // seconds old.
                CheckRevit();
                if (IsRevitRunning) return;
                // In remove mode this step only opens the confirmation panel, with the
                // acknowledgement reset; the uninstall starts from ConfirmRemoveCommand.
                if (IsRemoveMode)
                {
                    RemovalAcknowledged = false;
                    IsConfirmation = true;
                    return;
                }

                // Only checked rows that can be selected are considered; read-only rows are left
                // out.
                var selected = Rows.Where(x => x.IsChecked && x.CanSelect).ToList();
                if (selected.Count == 0) return;
                List<AddinRowViewModel> toggle = selected.Where(x => !x.Model.IsDisabled).ToList();

                // When every selected row is already disabled, the action re-enables them all,
                // matching the Enable label from PrimaryActionText.
                if (toggle.Count == 0)
                {
                    _skippedRows = new List<AddinRowViewModel>();
                    await RunOperationSafeAsync(OperationKind.Enable, selected);
                    return;
                }

                // For a mixed selection the enabled rows are disabled and the disabled ones are
                // reported as skipped. For example, with A enabled and B disabled checked, A is
                // disabled and B is listed as skipped.
                _skippedRows = selected.Where(x => x.Model.IsDisabled).ToList();
                await RunOperationSafeAsync(OperationKind.Disable, toggle);
            }
            catch (Exception ex)
            {
                HandleUnexpected(ex);
            }
        }

        /// <summary>
        /// Re-runs the last operation kind on the rows that failed, leaving out skipped ones.
        /// </summary>
        private async Task RetryFailedSafeAsync()
        {
            try
            {
                List<AddinRowViewModel> failed = Results.Where(x => !x.OperationOk && !x.IsSkipped).ToList();
                if (failed.Count == 0) return;
                // Rechecks exactly the failed rows so the selection matches what is being retried.
                foreach (AddinRowViewModel row in Rows) row.IsChecked = failed.Contains(row);
                _lastOperationRows = failed;
                // An uninstall retry goes straight to the manager without showing the confirmation
                // again, and uses the current backup setting.
                await RunOperationSafeAsync(_lastOperation, failed);
            }
            catch (Exception ex)
            {
                HandleUnexpected(ex);
            }
        }

        private async Task ConfirmRemoveSafeAsync()
        {
            try
            {
                // No explicit rows are passed, so the currently checked rows are uninstalled.
                await RunOperationSafeAsync(OperationKind.Uninstall);
            }
            catch (Exception ex)
            {
                HandleUnexpected(ex);
            }
        }

        /// <summary>
        /// Runs one disable, enable or uninstall pass over the explicit rows, or over the checked
        /// rows when none are given, and leaves the window on the results panel when any result
        /// came back.
        /// </summary>
        private async Task RunOperationSafeAsync(
            OperationKind kind,
            IList<AddinRowViewModel> explicitRows = null)
        {
            // A busy view model or a running Revit process ends the call before any state changes.
            if (IsBusy) return;
            CheckRevit();
            if (IsRevitRunning) return;

            IList<AddinRowViewModel> source = explicitRows ?? Rows.Where(x => x.IsChecked).ToList();
            // Read-only rows are filtered out even when passed explicitly; an empty remainder does
            // nothing.
            var selected = source.Where(x => x.CanSelect).ToList();
            if (selected.Count == 0) return;

            IsConfirmation = false;
            IsResult = false;
            IsBusy = true;
            BannerMessage = null;
            ProgressValue = 0;
            _lastOperation = kind;
            _lastOperationRows = selected;
            Results.Clear();
            // The previous token source is disposed before being replaced, so only one source is
            // live at a time.
            _operationCancellation?.Dispose();
            _operationCancellation = new CancellationTokenSource();
            RefreshCommands();
            // Progress<T> is created on the UI thread, so its callback runs there and may set
            // bound properties.
            var progress = new Progress<(string Item, string Detail, double Value)>(p =>
            {
                ProgressItem = p.Item;
                ProgressDetail = LocalizeProgress(p.Detail);
                // The reported fraction is clamped to 0..1 and scaled to percent; for example,
                // 0.45 becomes 45, 1.3 becomes 100 and -0.2 becomes 0.
                ProgressValue = Math.Max(0, Math.Min(1, p.Value)) * 100.0;
            });

            try
            {
                IReadOnlyList<AddinOperationResult> results;
                if (kind == OperationKind.Enable)
                {
                    results = await _manager.EnableAsync(
                        selected.Select(x => x.Model), progress, _operationCancellation.Token);
                }
                else if (kind == OperationKind.Disable)
                {
                    results = await _manager.DisableAsync(
                        selected.Select(x => x.Model), progress, _operationCancellation.Token);
                }
                else
                {
                    // Only the uninstall branch receives the backup flag.
                    results = await _manager.UninstallAsync(
                        selected.Select(x => x.Model), CreateBackup, progress, _operationCancellation.Token);
                }

                ApplyResults(selected, results);
            }
            catch (OperationCanceledException)
            {
                // On cancellation no results are applied, so Results stays empty and the list
                // returns with this banner instead of a results panel.
                BannerMessage = T(
                    "Thao tác đã bị hủy.",
                    "The operation was cancelled.");
            }
            catch (Exception ex)
            {
                HandleUnexpected(ex);
            }
            finally
            {
                // Clears leftover skipped rows so they cannot leak into the next operation.
                _skippedRows = new List<AddinRowViewModel>();
                IsBusy = false;
                // The results panel shows only when ApplyResults added rows; a cancelled or failed
                // run returns to the list.
                IsResult = Results.Count > 0;
                RaiseState();
            }
        }

        /// <summary>
        /// Moves each returned result onto its row, unchecks it and adds it to Results, then
        /// appends the skipped rows and raises the result counts.
        /// </summary>
        private void ApplyResults(IList<AddinRowViewModel> rows, IReadOnlyList<AddinOperationResult> results)
        {
            foreach (AddinOperationResult result in results)
            {
                // Results are matched by reference to the row's Model, so the manager must return
                // the same InstalledAddin instances it was given; results that match no row are
                // ignored.
                AddinRowViewModel row = rows.FirstOrDefault(x => ReferenceEquals(x.Model, result.Item));
                if (row == null) continue;
                row.ApplyResult(result);
                row.IsChecked = false;
                // One success is enough to require a rescan when the user returns to the list.
                if (result.Ok) _needsRescan = true;
                Results.Add(row);
            }
            // Skipped rows are added after the real results, so they appear at the end of the
            // result list.
            foreach (AddinRowViewModel row in _skippedRows)
            {
                row.ApplySkipped(SkippedMessageVi, SkippedMessageEn);
                row.IsChecked = false;
                Results.Add(row);
            }
            _skippedRows = new List<AddinRowViewModel>();
            AddinsView.Refresh();
            OnPropertyChanged(nameof(SuccessCount));
            OnPropertyChanged(nameof(SkippedCount));
            OnPropertyChanged(nameof(FailureCount));
            RaiseLocalizedProperties();
        }

        /// <summary>
        /// Leaves the results or confirmation panel, and rescans when files changed so the list
        /// reflects disk state.
        /// </summary>
        private void BackToList()
        {
            IsResult = false;
            IsConfirmation = false;
            Results.Clear();
            RaiseState();
            if (_needsRescan) _ = RescanSafeAsync();
        }

        /// <summary>
        /// Only check-state changes matter here; they refresh the counts, the texts that embed the
        /// count, the year header states and command availability.
        /// </summary>
        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AddinRowViewModel.IsChecked)) return;
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectedText));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(ConfirmationBody));
            RefreshYearColumns();
            RefreshCommands();
        }

        private void OnRevitTimerTick(object sender, EventArgs e)
        {
            CheckRevit();
        }

        /// <summary>
        /// Sets IsRevitRunning from a process lookup by name; GetProcessesByName takes the name
        /// without the .exe extension.
        /// </summary>
        private void CheckRevit()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("Revit");
                try
                {
                    IsRevitRunning = processes.Length > 0;
                }
                finally
                {
                    // Each returned Process is disposed to release its handle, even if reading the
                    // count throws.
                    foreach (Process process in processes) process.Dispose();
                }
            }
            catch
            {
                // Any failure of the lookup counts as Revit running, so operations stay blocked
                // rather than proceeding blindly.
                IsRevitRunning = true;
            }
        }

        /// <summary>
        /// With selectFile, Explorer opens the containing folder with the file highlighted, the
        /// path quoted after /select,. Otherwise the path itself is shell-opened with its default
        /// handler.
        /// </summary>
        private void OpenPath(string path, bool selectFile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                Process.Start(new ProcessStartInfo
                {
                    FileName = selectFile ? "explorer.exe" : path,
                    Arguments = selectFile ? "/select,\"" + path + "\"" : string.Empty,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                BannerMessage = T(
                    "Không thể mở đường dẫn: ",
                    "Could not open the path: ") + ex.Message;
            }
        }

        /// <summary>
        /// Puts the message in the banner and writes the full exception to the manager's log.
        /// </summary>
        private void HandleUnexpected(Exception ex)
        {
            BannerMessage = T(
                "Đã xảy ra lỗi: ",
                "An error occurred: ") + ex.Message;
            _manager.WriteLog("UI | FAILED | " + ex);
        }

        /// <summary>
        /// The manager reports progress details in Vietnamese; in English mode the five known
        /// strings are mapped and anything else passes through unchanged.
        /// </summary>
        private string LocalizeProgress(string detail)
        {
            if (!IsEnglish) return detail;
            switch (detail)
            {
                case "Đang bật lại add-in": return "Enabling add-in";
                case "Đang tạm tắt add-in": return "Disabling add-in";
                case "Đang tạo bản sao lưu": return "Creating backup";
                case "Đang gỡ cài đặt": return "Uninstalling";
                case "Hoàn tất": return "Completed";
                default: return detail;
            }
        }

        /// <summary>
        /// Re-raises every property derived from the panel flags and then requests a command
        /// requery.
        /// </summary>
        private void RaiseState()
        {
            OnPropertyChanged(nameof(IsListState));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ShowTable));
            OnPropertyChanged(nameof(CanStartOperation));
            RefreshCommands();
        }

        private void RefreshCommands()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Raises PropertyChanged with the caller's property name only when the value actually
        /// changed, and returns whether it did so callers can skip side effects.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Safe to call more than once. It cancels a running operation but does not wait for it to
        /// finish.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _revitTimer.Stop();
            _revitTimer.Tick -= OnRevitTimerTick;
            _operationCancellation?.Cancel();
            _operationCancellation?.Dispose();
            foreach (AddinRowViewModel row in Rows) row.PropertyChanged -= OnRowPropertyChanged;
        }

        /// <summary>
        /// Every text property below is rebuilt on each read through T, so a language switch must
        /// raise its name through RaiseLocalizedProperties.
        /// </summary>
        public string WindowTitle => T("Quản lý Add-in Revit", "Revit Add-in Manager");
        /// <summary>
        /// Depends on Rows.Count, so LoadSafeAsync raises it after each scan.
        /// </summary>
        public string Subtitle => T("Tìm thấy ", "Found ") + Rows.Count + 
            T(" add-in trên máy này", " add-ins on this computer") + SourceBreakdown +
            T(". Tắt tạm để khoanh vùng lỗi, hoặc gỡ hẳn khỏi máy.",
                ". Disable them to isolate issues, or uninstall them.");
        /// <summary>
        /// Lists per-source counts, adding the Revit component count only when it is above zero.
        /// For example, 5 folder add-ins, 2 bundles and no components give " (5 in Addins folders ·
        /// 2 in bundles)"; with no rows it is empty.
        /// </summary>
        private string SourceBreakdown => Rows.Count == 0 ? string.Empty :
            " (" + string.Join(" · ", new[]
            {
                Rows.Count(x => x.Model.Source == AddinSourceKind.AddinsFolder) +
                    T(" thư mục Addins", " in Addins folders"),
                Rows.Count(x => x.Model.Source == AddinSourceKind.Bundle) +
                    T(" gói bundle", " in bundles")
            }.Concat(Rows.Count(x => x.Model.Source == AddinSourceKind.RevitProduct) > 0
                ? new[] { Rows.Count(x => x.Model.Source == AddinSourceKind.RevitProduct) +
                    T(" thành phần Revit", " Revit components") }
                : Array.Empty<string>())) + ")";
        public string LanguageToggleText => IsEnglish ? "Tiếng Việt" : "English";
        public string SearchHint => T(
            "Tìm theo tên, nhà phát hành, gói bundle hoặc đường dẫn",
            "Search name, vendor, bundle, or path");
        public string IncludeRevitProductText => T(
            "Kèm thành phần Revit (chỉ xem)",
            "Include Revit components (read-only)");
        public string IncludeRevitProductTooltip => T(
            "Quét thêm thư mục AddIns trong bản cài Revit. Các mục này thuộc Autodesk nên chỉ xem, không tắt/gỡ được.",
            "Also scan the AddIns folder inside the Revit installation. These ship with Autodesk and stay read-only.");
        public string SelectAllText => T("Chọn tất cả", "Select all");
        public string ClearSelectionText => T("Bỏ chọn", "Clear");
        public string TemporaryModeText => T("Tắt tạm (an toàn)", "Disable temporarily (safe)");
        public string RemoveModeOptionText => T("Gỡ hẳn khỏi máy", "Uninstall from this computer");

        public string RemoveModeText => IsRemoveMode
            ? T("Thoát chế độ gỡ", "Exit remove mode")
            : T("Chế độ gỡ cài đặt", "Uninstall mode");
        public string RemoveWarningTitle => T("Chế độ gỡ cài đặt đang bật",
            "Uninstall mode is active");
        public string RemoveWarningBody => T(
            "Manifest và thư mục assembly an toàn sẽ bị xóa sau bước xác nhận. Với gói bundle, toàn bộ gói sẽ được gỡ.",
            "The manifest and safe assembly folders will be deleted after confirmation. A selected bundle is removed in full.");
        public string RemoveWarningBackup => T(
            "Nên giữ tùy chọn sao lưu để có thể khôi phục thủ công.",
            "Keep backup enabled so files can be restored manually.");
        public string ColumnSelect => T("Áp dụng", "Apply");
        public string ColumnAddin => T("Add-in", "Add-in");
        public string ColumnVendor => T("Nhà cung cấp", "Vendor");
        public string ColumnRevit => T("Revit", "Revit");
        public string ColumnSize => T("Dung lượng", "Size");
        public string ColumnStatus => T("Trạng thái", "Status");
        public string SelectedText => T("Đã chọn ", "Selected ") + SelectedCount;
        /// <summary>
        /// Mirrors the branching in PrimaryActionSafeAsync: outside remove mode it reads Enable
        /// only when every checked row is disabled. For example, 3 checked and all disabled gives
        /// "Enable (3)"; one enabled among them gives "Disable (3)".
        /// </summary>
        public string PrimaryActionText => IsRemoveMode
            ? T("Gỡ cài đặt", "Uninstall") + " (" + SelectedCount + ")"
            : (SelectedCount > 0 && Rows.Where(x => x.IsChecked).All(x => x.Model.IsDisabled)
                ? T("Bật lại", "Enable")
                : T("Tạm tắt", "Disable")) + " (" + SelectedCount + ")";
        public string RevitGateTitle => T("Revit đang chạy", "Revit is running");
        public string RevitGateBody => T(
            "Hãy đóng toàn bộ cửa sổ Revit. Trạng thái sẽ tự kiểm tra lại sau mỗi 2 giây.",
            "Close every Revit window. This status is checked again every 2 seconds.");
        public string EmptyTitle => T("Chưa tìm thấy add-in bên thứ ba",
            "No third-party add-ins found");
        public string EmptyBody => T(
            "GARVORO đã quét thư mục Addins (máy và người dùng hiện tại) cùng các gói bundle trong ApplicationPlugins cho Revit 2019–2027.",
            "GARVORO scanned the machine and current-user Addins folders plus ApplicationPlugins bundles for Revit 2019-2027.");
        public string RescanText => T("Quét lại", "Scan again");
        public string ConfirmationTitle => T("Xác nhận gỡ cài đặt", "Confirm uninstall");
        /// <summary>
        /// Embeds SelectedCount, which is why OnRowPropertyChanged raises this property on every
        /// check change.
        /// </summary>
        public string ConfirmationBody => T(
            "Bạn sắp gỡ " + SelectedCount + " add-in. Thao tác này không đóng hoặc dừng Revit.",
            "You are about to uninstall " + SelectedCount + " add-ins. This action never closes or stops Revit.");
        public string ConfirmationWarning => T(
            "Manifest sẽ được xóa sau cùng. Gói bundle đã chọn bị gỡ toàn bộ; assembly ngoài thư mục Addins luôn được giữ nguyên.",
            "The manifest is deleted last. Selected bundle packages are removed in full; assemblies outside Addins are preserved.");
        public string BackupText => T("Tạo tệp ZIP sao lưu trước khi xóa",
            "Create a ZIP backup before deleting");
        public string AcknowledgeText => T(
            "Tôi hiểu GARVORO không cài lại được add-in của nhà cung cấp khác.",
            "I understand GARVORO cannot reinstall third-party add-ins.");
        public string ConfirmText => T("Sao lưu và gỡ", "Back up and uninstall");
        public string CancelText => T("Hủy", "Cancel");
        public string ProcessingTitle => T("Đang xử lý add-in", "Processing add-ins");
        public string ProcessingBody => T("Không đóng cửa sổ trong lúc tệp đang được cập nhật.",
            "Keep this window open while files are updated.");
        public string StopOperationText => T("Dừng sau mục này", "Stop after this item");
        /// <summary>
        /// A failure is any result that neither succeeded nor was skipped, so the three counts do
        /// not overlap.
        /// </summary>
        public int SuccessCount => Results.Count(x => x.OperationOk);
        public int SkippedCount => Results.Count(x => x.IsSkipped);
        public int FailureCount => Results.Count(x => !x.OperationOk && !x.IsSkipped);
        public string ResultTitle => FailureCount == 0
            ? T("Thao tác đã hoàn tất", "Operation completed")
            : T("Đã hoàn tất với một số lỗi", "Completed with some errors");
        public string ResultSummary => T("Thành công: ", "Succeeded: ") + SuccessCount +
            T("  •  Thất bại: ", "  •  Failed: ") + FailureCount +
            (SkippedCount > 0 ? T("  •  Bỏ qua: ", "  •  Skipped: ") + SkippedCount : string.Empty);
        public string RetryText => T("Thử lại mục lỗi", "Retry failed");
        public string OpenBackupText => T("Mở thư mục sao lưu", "Open backup folder");
        public string OpenLogText => T("Xem nhật ký", "View log");
        public string BackText => T("Quay lại danh sách", "Back to list");
        public string CloseTooltip => T("Đóng", "Close");

        /// <summary>
        /// Picks the Vietnamese or English variant through LocalizedText according to the current
        /// language.
        /// </summary>
        private string T(string vi, string en)
        {
            return new LocalizedText(vi, en).Get(IsEnglish);
        }

        /// <summary>
        /// Every computed text property has to appear in this list or it keeps the old language
        /// after a switch; the result counts are raised separately by ApplyResults.
        /// </summary>
        private void RaiseLocalizedProperties()
        {
            string[] names =
            {
                nameof(WindowTitle), nameof(Subtitle), nameof(LanguageToggleText), nameof(SearchHint),
                nameof(IncludeRevitProductText), nameof(IncludeRevitProductTooltip),
                nameof(SelectAllText), nameof(RemoveModeText), nameof(RemoveWarningTitle), nameof(ClearSelectionText),
                nameof(TemporaryModeText), nameof(RemoveModeOptionText), nameof(RemoveWarningBody),
                nameof(RemoveWarningBackup), nameof(ColumnSelect), nameof(ColumnAddin),
                nameof(ColumnVendor), nameof(ColumnRevit), nameof(ColumnSize), nameof(ColumnStatus),
                nameof(SelectedText), nameof(PrimaryActionText), nameof(RevitGateTitle),
                nameof(RevitGateBody), nameof(EmptyTitle), nameof(EmptyBody), nameof(RescanText),
                nameof(StopOperationText), nameof(ConfirmationTitle), nameof(ConfirmationBody),
                nameof(ConfirmationWarning), nameof(BackupText), nameof(AcknowledgeText), nameof(ConfirmText),
                nameof(CancelText), nameof(ProcessingTitle), nameof(ProcessingBody), nameof(ResultTitle),
                nameof(ResultSummary), nameof(RetryText), nameof(OpenBackupText), nameof(OpenLogText),
                nameof(BackText), nameof(CloseTooltip)
            };
            foreach (string name in names) OnPropertyChanged(name);
        }

        /// <summary>
        /// One year chip: a blank year marks the All option, and the language is kept per instance
        /// so the label can be rebuilt when it changes.
        /// </summary>
        internal sealed class YearFilterOption : INotifyPropertyChanged
        {
            private bool _english;

            public YearFilterOption(string year, int count, bool english)
            {
                Year = year;
                Count = count;
                _english = english;
            }

            public string Year { get; }
            public int Count { get; }
            public bool IsAll => string.IsNullOrWhiteSpace(Year);
            /// <summary>
            /// Produces, for example, "2024 · 5" for a year, or the localized All word with the
            /// total count.
            /// </summary>
            public string Label => (IsAll
                ? new LocalizedText("Tất cả", "All").Get(_english)
                : Year) + " · " + Count;

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            /// <summary>
            /// Raises Label only when the language actually changed.
            /// </summary>
            public void ApplyLanguage(bool english)
            {
                if (_english == english) return;
                _english = english;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// The kind of the most recent operation is kept so RetryFailedSafeAsync can repeat it.
        /// </summary>
        private enum OperationKind
        {
            Disable,
            Enable,
            Uninstall
        }
    }
}
