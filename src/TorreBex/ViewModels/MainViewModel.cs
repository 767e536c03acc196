/*
 * Backs the installer window's three steps. Construction loads the Revit targets, the installed
 * version, a disk check, the latest stable version and the release catalog. Install, uninstall and
 * the release-admin commands each move CurrentStep from 0 through 1 to 2 and fill the Complete
 * step. Installing maps the selected option to a channel and version, feeds
 * InstallerPayloadArchive's phase reports into Progress, and installs the update agent when any
 * year succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TorreBex.Models;
using TorreBex.Services;

namespace TorreBex.ViewModels
{
    /// <summary>
    /// DataContext của cửa sổ chính: ba bước (chọn bản, tiến trình, hoàn tất) và các dịch vụ phía sau.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Matches phase 2 (place) in InstallerPayloadArchive; one sub-phase per target is added
        /// under this phase.
        /// </summary>
        private const int InstallRevitPhase = 2;

        private readonly AccountService _accountService = new AccountService();
        private int _currentStep;
        private bool _isUninstalling;
        private bool _isReleaseAdmin;
        private string _adminMessage = string.Empty;
        /// <summary>
        /// The single staged version offered to admins, which DiscardCommand acts on. Each catalog
        /// load resets it.
        /// </summary>
        private string _pendingVersion;

        public MainViewModel()
        {
            // The "L10n" resource must exist in the application resources before this view model
            // is built.
            Lang = (LocalizationService)System.Windows.Application.Current.Resources["L10n"];
            Lang.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(LocalizationService.IsVietnamese))
                    Welcome.RefreshLocalization(Lang.IsVietnamese);
            };

            // Begin is enabled only while the welcome step has no error, such as a failed disk
            // check.
            BeginCommand = new AsyncRelayCommand(BeginInstallAsync, () => Welcome.CanBegin && !Welcome.HasError, ShowFailure);
            UninstallCommand = new AsyncRelayCommand(UninstallAsync, () => Welcome.CanUninstall, ShowFailure);
            // Promote applies only to a pending selection, Revoke only to a historical,
            // non-pending one, and Discard to _pendingVersion whatever is selected.
            PromoteCommand = new AsyncRelayCommand(
                () => RunAdminActionAsync(v => _accountService.PromoteAsync(v, false), "Đã phát hành v", "Published v"),
                () => IsReleaseAdmin && Welcome.SelectedReleaseOption?.IsPending == true, ShowFailure);
            RevokeCommand = new AsyncRelayCommand(
                () => RunAdminActionAsync(v => _accountService.RevokeAsync(v), "Đã thu hồi v", "Revoked v"),
                () => IsReleaseAdmin && Welcome.IsSelectedHistoricalRelease && Welcome.SelectedReleaseOption?.IsPending == false,
                ShowFailure);
            DiscardCommand = new AsyncRelayCommand(
                () => RunAdminActionAsync(v => _accountService.DiscardStagingAsync(v), "Đã hủy bản chờ v", "Discarded staged v", _pendingVersion),
                () => IsReleaseAdmin && _pendingVersion != null, ShowFailure);
            Complete.CloseCommand = new RelayCommand(_ => System.Windows.Application.Current.Shutdown());
            // Retry returns to the first step without reloading targets or the catalog.
            Complete.RetryCommand = new RelayCommand(_ => CurrentStep = 0);

            // Admin rights and approved releases depend on the signed-in account, so the catalog
            // is reloaded whenever it changes.
            Welcome.AccountChanged += async (s, e) => await LoadReleaseOptionsAsync();
            // Async void, so loading continues after the constructor has returned.
            LoadWelcome();
        }

        public LocalizationService Lang { get; }
        public WelcomeStepViewModel Welcome { get; } = new WelcomeStepViewModel();
        public ProgressStepViewModel Progress { get; } = new ProgressStepViewModel();
        public CompleteStepViewModel Complete { get; } = new CompleteStepViewModel();

        public ICommand BeginCommand { get; }
        public ICommand UninstallCommand { get; }
        public ICommand PromoteCommand { get; }
        public ICommand RevokeCommand { get; }
        public ICommand DiscardCommand { get; }

        /// <summary>0 = chọn bản, 1 = tiến trình, 2 = hoàn tất.</summary>
        public int CurrentStep
        {
            get => _currentStep;
            // The three Is…Step flags derive from this value, so each change raises them too.
            private set
            {
                _currentStep = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsWelcomeStep));
                OnPropertyChanged(nameof(IsProgressStep));
                OnPropertyChanged(nameof(IsCompleteStep));
            }
        }

        public bool IsWelcomeStep => _currentStep == 0;
        public bool IsProgressStep => _currentStep == 1;
        public bool IsCompleteStep => _currentStep == 2;

        public bool IsUninstalling
        {
            get => _isUninstalling;
            private set { _isUninstalling = value; OnPropertyChanged(); }
        }

        public bool IsReleaseAdmin
        {
            get => _isReleaseAdmin;
            private set { _isReleaseAdmin = value; OnPropertyChanged(); }
        }

        public string AdminMessage
        {
            get => _adminMessage;
            private set { _adminMessage = value; OnPropertyChanged(); }
        }

        private bool IsVietnamese => Lang.IsVietnamese;

        /// <summary>
        /// English is chosen whenever the UI is not in Vietnamese.
        /// </summary>
        private string T(string vi, string en) => new LocalizedText(vi, en).Get(!IsVietnamese);

        /// <summary>
        /// Ignored unless the window is on the first step, so a running install is never
        /// interrupted.
        /// </summary>
        public void BeginWindowsUninstall()
        {
            if (CurrentStep == 0)
                UninstallCommand.Execute(null);
        }

        private async void LoadWelcome()
        {
            Welcome.RevitTargets.Clear();
            foreach (var info in new RevitDetectorService().DetectInstalledVersions())
            {
                // A target starts selected when either Revit or the add-in is found for that year.
                var target = new InstallTarget { RevitInfo = info, IsSelected = info.IsRevitInstalled || info.IsAddinInstalled };
                target.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(InstallTarget.IsSelected))
                        Welcome.NotifyTargetsChanged();
                };
                Welcome.RevitTargets.Add(target);
            }
            Welcome.NotifyTargetsChanged();

            ReadInstalledVersion();

            var check = new VersionCheckerService().Check();
            // Setting ErrorMessage disables BeginCommand through HasError.
            if (!check.Passed)
                Welcome.ErrorMessage = check.DiskSpaceStatus;

            // The latest version must load first, because LoadReleaseOptionsAsync removes it from
            // the approved list.
            await LoadLatestVersionAsync();
            await LoadReleaseOptionsAsync();
        }

        private void ReadInstalledVersion()
        {
            var installed = new RegistrationService().GetInstalledVersion();
            Welcome.InstalledVersion = installed ?? string.Empty;
            Welcome.IsAlreadyInstalled = installed != null;
        }

        private async Task LoadLatestVersionAsync()
        {
            try
            {
                Welcome.LatestVersion = (await InstallerPayloadArchive.GetReleaseAsync(
                    UpdateChannel.Stable, null, CancellationToken.None)).Version;
            }
            catch
            {
                Welcome.LatestVersion = string.Empty;
            }
        }

        private async Task LoadReleaseOptionsAsync()
        {
            var releases = new List<ApprovedRelease>();
            ApprovedRelease pending = null;
            // Failure flags, admin state and the pending version are reset first, so stale values
            // from a previous account do not survive.
            Welcome.SetCatalogLoadFailed(false, IsVietnamese);
            IsReleaseAdmin = false;
            _pendingVersion = null;
            if (Welcome.IsSignedIn)
            {
                var approved = await _accountService.GetApprovedReleasesAsync();
                if (approved.Success)
                {
                    // The latest version is left out, matched case-insensitively, because the
                    // options already list it separately.
                    releases.AddRange(approved.Value
                        .Where(r => !string.Equals(r.Version, Welcome.LatestVersion, StringComparison.OrdinalIgnoreCase))
                        .Select(ToApprovedRelease));
                }
                else
                {
                    Welcome.SetCatalogLoadFailed(true, IsVietnamese);
                }

                IsReleaseAdmin = await _accountService.HasReleaseAdminAccessAsync();
                if (IsReleaseAdmin)
                {
                    var pendingList = await _accountService.GetPendingReleasesAsync();
                    // Only the first pending release is offered.
                    if (pendingList.Success && pendingList.Value.Count > 0)
                        pending = ToApprovedRelease(pendingList.Value[0]);
                    else if (!pendingList.Success)
                        Welcome.SetCatalogLoadFailed(true, IsVietnamese);
                    _pendingVersion = pending?.Version;
                }
            }
            Welcome.SetReleaseOptions(Welcome.LatestVersion, releases, IsVietnamese, pending);
            // Command availability depends on IsReleaseAdmin and _pendingVersion, so WPF is asked
            // to re-query CanExecute.
            CommandManager.InvalidateRequerySuggested();
        }

        private static ApprovedRelease ToApprovedRelease(InstallerRelease release)
        {
            // A release without a date gets DateTime.MinValue.
            return new ApprovedRelease { Version = release.Version, PublishedAt = release.ReleasedAt ?? DateTime.MinValue };
        }

        private async Task RunAdminActionAsync(
            Func<string, Task<ReleaseApiResult<string>>> action, string doneVi, string doneEn, string version = null)
        {
            // Falls back to the selected option; Discard passes its own version instead.
            version = version ?? Welcome.SelectedReleaseOption?.Version;
            if (version == null) return;
            var result = await action(version);
            AdminMessage = result.Success
                ? T(doneVi + version + ".", doneEn + version + ".")
                : result.Message + (string.IsNullOrEmpty(result.CurrentPublicVersion)
                    ? string.Empty
                    : T(" (bản công khai hiện tại: v", " (current public version: v") + result.CurrentPublicVersion + ")");
            // Both are reloaded because promoting or revoking can change the latest version and
            // the catalog.
            await LoadLatestVersionAsync();
            await LoadReleaseOptionsAsync();
        }

        private async Task BeginInstallAsync()
        {
            var targets = Welcome.RevitTargets.Where(t => t.IsSelected).ToList();
            var option = Welcome.SelectedReleaseOption;
            // Pending maps to Beta with a null version (the channel's current manifest), latest
            // maps to Stable with null, and a historical release maps to Stable with its version,
            // which reads its staged manifest.
            var channel = option?.IsPending == true ? UpdateChannel.Beta : UpdateChannel.Stable;
            var version = option == null || option.IsLatest || option.IsPending ? null : option.Version;

            IsUninstalling = false;
            Progress.SetupInstallPhases(IsVietnamese);
            foreach (var target in targets)
            {
                target.InstallStatus = PhaseStatus.Pending;
                // Sub-phases are added in target order, so sub-phase i belongs to targets[i].
                Progress.Phases[InstallRevitPhase].SubPhases.Add(new InstallPhase { Label = target.DisplayName });
            }
            Progress.OverallProgress = 0;
            CurrentStep = 1;

            // Progress<T> created on the UI thread posts reports back to it, so view-model updates
            // here need no dispatching.
            var progress = new Progress<(int Phase, string Year, double Progress)>(report =>
            {
                // Phases before the reported one show Done, the reported one InProgress, and later
                // ones Pending.
                for (int i = 0; i < Progress.Phases.Count; i++)
                    Progress.SetPhaseStatus(i, i < report.Phase ? PhaseStatus.Done : i == report.Phase ? PhaseStatus.InProgress : PhaseStatus.Pending);
                // Reports with a null year match no target and give -1.
                int index = targets.FindIndex(t => t.RevitInfo.Year == report.Year);
                if (index >= 0)
                    targets[index].InstallStatus = PhaseStatus.InProgress;
                if (index >= 0 && report.Phase == InstallRevitPhase)
                {
                    // Reaching a later year marks every earlier year's sub-phase Done.
                    for (int i = 0; i < index; i++)
                        Progress.SetSubPhaseStatus(InstallRevitPhase, i, PhaseStatus.Done);
                    Progress.SetSubPhaseStatus(InstallRevitPhase, index, PhaseStatus.InProgress);
                }
                Progress.OverallProgress = report.Progress * 100;
                Progress.CurrentAction = Progress.Phases[report.Phase].Label + (report.Year == null ? string.Empty : " — Revit " + report.Year);
            });

            List<(string Year, bool Ok, LocalizedText Message)> results;
            string failure = null;
            try
            {
                var release = await InstallerPayloadArchive.GetReleaseAsync(channel, version, CancellationToken.None);
                // The beta channel may have moved to another build since the list was loaded, so
                // the fetched version must equal the one chosen.
                if (option?.IsPending == true && !string.Equals(release.Version, option.Version, StringComparison.Ordinal))
                    throw new InvalidOperationException(T(
                        "Kênh beta không còn giữ bản v" + option.Version + ".",
                        "The beta channel no longer holds v" + option.Version + "."));
                results = await InstallerPayloadArchive.InstallAsync(
                    release, channel, targets.Select(t => t.RevitInfo).ToList(), progress, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // An exception anywhere fails every target with the same message, which then
                // becomes the body text.
                failure = ex.Message;
                results = targets.Select(t => (t.RevitInfo.Year, false, new LocalizedText(
                    "Cài đặt thất bại: " + ex.Message, "Installation failed: " + ex.Message))).ToList();
            }

            // results[i] lines up with targets[i] because both paths build results in target
            // order.
            for (int i = 0; i < targets.Count; i++)
            {
                var ok = results[i].Ok;
                targets[i].InstallStatus = ok ? PhaseStatus.Done : PhaseStatus.Failed;
                Progress.SetSubPhaseStatus(InstallRevitPhase, i, ok ? PhaseStatus.Done : PhaseStatus.Failed);
            }

            string agentError = null;
            // Any successful year marks every phase Done and installs the update agent. An agent
            // failure is recorded, not thrown.
            if (results.Any(r => r.Ok))
            {
                for (int i = 0; i < Progress.Phases.Count; i++)
                    Progress.SetPhaseStatus(i, PhaseStatus.Done);
                Progress.OverallProgress = 100;
                try
                {
                    await Task.Run(() => StartupUpdateService.InstallOrUpdateAgent());
                }
                catch (Exception ex)
                {
                    agentError = ex.Message;
                }
            }
            else
            {
                // With no success, the phase still in progress (or the first one) is marked
                // Failed.
                var running = Progress.Phases.FirstOrDefault(p => p.Status == PhaseStatus.InProgress) ?? Progress.Phases[0];
                running.Status = PhaseStatus.Failed;
            }

            // Full success needs no overall failure, no agent error and every year installed.
            var allOk = failure == null && agentError == null && results.All(r => r.Ok);
            Complete.Results.Clear();
            foreach (var result in results)
                Complete.Results.Add(new InstallResultRow
                {
                    RevitYear = result.Year,
                    Success = result.Ok,
                    Message = result.Message.Get(!IsVietnamese)
                });
            Complete.IsSuccess = allOk;
            Complete.HeadlineText = allOk
                ? T("Cài đặt thành công", "Installation complete")
                : T("Cài đặt chưa hoàn tất", "Installation did not complete");
            // The body shows the overall failure first, then an agent error, then success or a
            // partial result.
            Complete.BodyText = failure ?? (agentError != null
                ? T("Không thể cài trình cập nhật nền: ", "The update agent could not be installed: ") + agentError
                : allOk
                    ? T("Mở lại Revit để nạp GARVORO.", "Restart Revit to load GARVORO.")
                    : T("Một số phiên bản Revit chưa được cài. Bấm Thử lại.", "Some Revit versions were not installed. Press Retry."));

            // The install may have written a new registry version, so the welcome step re-reads
            // it.
            ReadInstalledVersion();
            CurrentStep = 2;
        }

        private async Task UninstallAsync()
        {
            IsUninstalling = true;
            Progress.SetupUninstallPhases(IsVietnamese);
            Progress.OverallProgress = 0;
            CurrentStep = 1;

            var progress = new Progress<(string TaskName, string Detail, double Progress)>(report =>
            {
                // The phase comes from the progress fraction. Example with four phases: 0.6 gives
                // phase 2; 1.0 is clamped to phase 3, and every phase shows Done.
                int phase = Math.Min(Progress.Phases.Count - 1, (int)(report.Progress * Progress.Phases.Count));
                for (int i = 0; i < Progress.Phases.Count; i++)
                    Progress.SetPhaseStatus(i, report.Progress >= 1 || i < phase ? PhaseStatus.Done
                        : i == phase ? PhaseStatus.InProgress : PhaseStatus.Pending);
                Progress.OverallProgress = report.Progress * 100;
                Progress.CurrentAction = report.TaskName + ": " + report.Detail;
            });

            string failure = null;
            try
            {
                await new UninstallerService().UninstallAsync(progress);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                // The failed uninstall phase is the one in progress, or the first if none is.
                var running = Progress.Phases.FirstOrDefault(p => p.Status == PhaseStatus.InProgress) ?? Progress.Phases[0];
                running.Status = PhaseStatus.Failed;
            }

            Complete.Results.Clear();
            Complete.IsSuccess = failure == null;
            Complete.HeadlineText = failure == null
                ? T("Gỡ cài đặt thành công", "Uninstall complete")
                : T("Gỡ cài đặt thất bại", "Uninstall failed");
            Complete.BodyText = failure ?? T("GARVORO đã được gỡ khỏi máy này.", "GARVORO was removed from this computer.");
            ReadInstalledVersion();
            CurrentStep = 2;
        }

        private void ShowFailure(Exception ex)
        {
            // Old per-year results are cleared so the complete step shows only this error.
            Complete.Results.Clear();
            Complete.IsSuccess = false;
            Complete.HeadlineText = T("Đã xảy ra lỗi", "An error occurred");
            Complete.BodyText = ex.Message;
            CurrentStep = 2;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
