/*
 * Backs the first installer step: account sign-in state, the detected Revit targets, install
 * status and versions, and the release picker. Sign-in has two stages. BeginSignInAsync yields a
 * user code and a verification address, which are shown and opened. CompleteSignInAsync then waits
 * for the outcome, and RefreshAccount re-reads the current account and raises AccountChanged. Many
 * flags are computed from other state, so setters raise the dependent names by hand, and changes
 * to RevitTargets must be followed by NotifyTargetsChanged. SetReleaseOptions rebuilds the picker
 * and chooses a default, and RefreshLocalization re-renders texts after a language change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using TorreBex.Models;
using TorreBex.Services;

namespace TorreBex.ViewModels
{
    public class WelcomeStepViewModel : INotifyPropertyChanged
    {
        private AccountIdentity _account;
        private bool _isAccountBusy;
        private bool _accountSignInFailed;
        private string _pendingVerificationUri;
        private string _pendingUserCode;
        /// <summary>
        /// A single service instance serves the lifetime of this view model, and every account read
        /// and sign-in step goes through it.
        /// </summary>
        private readonly AccountService _accountService = new AccountService();
        private string _errorMessage = string.Empty;
        public ObservableCollection<InstallTarget> RevitTargets { get; } = new ObservableCollection<InstallTarget>();
        public ObservableCollection<ReleaseSelectionItem> ReleaseOptions { get; } =
            new ObservableCollection<ReleaseSelectionItem>();
        private bool _isAlreadyInstalled;
        private string _installedVersion = string.Empty;
        private string _latestVersion = string.Empty;
        private ReleaseSelectionItem _selectedReleaseOption;
        private bool _catalogLoadFailed;
        private string _catalogErrorMessage = string.Empty;

        public WelcomeStepViewModel()
        {
            // Sign-in is enabled only when idle and signed out. HandleAccountCommandError is
            // passed as the command's error callback.
            SignInCommand = new AsyncRelayCommand(
                SignInAsync,
                () => !IsAccountBusy && !IsSignedIn,
                HandleAccountCommandError);
            // Sign-out mirrors that rule: it is enabled only when idle and signed in.
            SignOutCommand = new RelayCommand(_ => SignOut(), _ => !IsAccountBusy && IsSignedIn);
            // Loads any existing account at startup. The events raised here have no listeners yet,
            // so bindings pick the values up on their first read.
            RefreshAccount();
        }

        public ICommand SignInCommand { get; private set; }
        public ICommand SignOutCommand { get; private set; }
        public bool IsSignedIn
        {
            // Needs both a present identity and its own signed-in flag. Every account getter below
            // goes through this check.
            get { return _account != null && _account.IsSignedIn; }
        }
        public string AccountEmail
        {
            get { return IsSignedIn ? _account.Email : string.Empty; }
        }
        public string AccountDisplayName
        {
            get { return IsSignedIn ? _account.DisplayName : string.Empty; }
        }
        public string AccountSource
        {
            // Returns "None" when signed out, which makes both source flags below false.
            get { return IsSignedIn ? _account.Source : "None"; }
        }
        public bool IsRevitAddInAccount
        {
            get { return string.Equals(AccountSource, "RevitAddIn", StringComparison.Ordinal); }
        }
        public bool IsInstallerAccount
        {
            get { return string.Equals(AccountSource, "Installer", StringComparison.Ordinal); }
        }
        public bool IsAccountBusy
        {
            get { return _isAccountBusy; }
            private set
            {
                if (_isAccountBusy == value)
                    return;
                _isAccountBusy = value;
                OnPropertyChanged(nameof(IsAccountBusy));
                // Both account commands depend on this flag, so WPF is told to re-query their
                // CanExecute.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool HasAccountError
        {
            get { return _accountSignInFailed; }
        }
        public string AccountErrorMessage
        {
            get
            {
                // The text is looked up in the localization resource at read time, which is why
                // RefreshLocalization re-raises this name.
                return _accountSignInFailed ? CurrentLanguage.AccountSignInFailed : string.Empty;
            }
        }

        private LocalizationService CurrentLanguage
        {
            // Reads the application-wide "L10n" resource. The cast throws if that resource holds
            // another type.
            get { return (LocalizationService)System.Windows.Application.Current.Resources["L10n"]; }
        }

        private async Task SignInAsync()
        {
            IsAccountBusy = true;
            // Clears any earlier failure, so a retry starts without the old message.
            SetAccountSignInFailed(false);
            try
            {
                var session = await _accountService.BeginSignInAsync();
                // A null session means the first stage failed. The finally block still resets the
                // busy state.
                if (session == null)
                {
                    SetAccountSignInFailed(true);
                    return;
                }
                // Shown so the user can type the code even if the page does not open.
                PendingUserCode = session.UserCode;
                _pendingVerificationUri = session.VerificationUri;
                OpenVerificationPage();
                // Waits for the second stage. The account is re-read whether or not the service
                // reported success.
                var signedIn = await _accountService.CompleteSignInAsync(session);
                RefreshAccount();
                // Counts as a failure if the service says no or if the refreshed account is still
                // not signed in.
                if (!signedIn || !IsSignedIn)
                    SetAccountSignInFailed(true);
            }
            finally
            {
                // Runs on success, failure and exceptions alike, so the code never lingers and the
                // busy flag always clears.
                PendingUserCode = null;
                _pendingVerificationUri = null;
                IsAccountBusy = false;
            }
        }
        public string PendingUserCode
        {
            get { return _pendingUserCode; }
            private set
            {
                if (string.Equals(_pendingUserCode, value, StringComparison.Ordinal))
                    return;
                _pendingUserCode = value;
                OnPropertyChanged(nameof(PendingUserCode));
                // HasPendingUserCode is computed from this field, so it is raised together with
                // it.
                OnPropertyChanged(nameof(HasPendingUserCode));
            }
        }
        public bool HasPendingUserCode
        {
            get { return !String.IsNullOrEmpty(_pendingUserCode); }
        }
        private void OpenVerificationPage()
        {
            if (String.IsNullOrEmpty(_pendingVerificationUri))
                return;
            Uri verificationUri;
            // Only absolute http or https addresses are launched. Other schemes and relative
            // strings from the session are skipped.
            if (!Uri.TryCreate(_pendingVerificationUri, UriKind.Absolute, out verificationUri) ||
                (verificationUri.Scheme != Uri.UriSchemeHttps && verificationUri.Scheme != Uri.UriSchemeHttp))
                return;
            try
            {
                // UseShellExecute lets the shell open the address with its registered handler
                // instead of treating it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = verificationUri.AbsoluteUri,
                        UseShellExecute = true
                    });
            }
            catch
            {
                // The code remains visible and the page can be opened manually.
            }
        }
        private void SignOut()
        {
            SetAccountSignInFailed(false);
            // The order matters: the error is cleared and the service signs out before the account
            // is re-read and listeners are notified.
            _accountService.SignOut();
            RefreshAccount();
        }
        private void HandleAccountCommandError(Exception exception)
        {
            // Forces the busy flag off and shows the failure message when the command reports an
            // error. The exception itself is not used.
            IsAccountBusy = false;
            SetAccountSignInFailed(true);
        }
        private void SetAccountSignInFailed(bool value)
        {
            // Skips both notifications when the flag is unchanged.
            if (_accountSignInFailed == value)
                return;
            _accountSignInFailed = value;
            OnPropertyChanged(nameof(HasAccountError));
            OnPropertyChanged(nameof(AccountErrorMessage));
        }
        internal event EventHandler AccountChanged;
        private void RefreshAccount()
        {
            _account = _accountService.Current;
            OnPropertyChanged(nameof(IsSignedIn));
            OnPropertyChanged(nameof(AccountEmail));
            OnPropertyChanged(nameof(AccountDisplayName));
            OnPropertyChanged(nameof(AccountSource));
            OnPropertyChanged(nameof(IsRevitAddInAccount));
            OnPropertyChanged(nameof(IsInstallerAccount));
            CommandManager.InvalidateRequerySuggested();
            // Raised on every refresh, including sign-out and a failed sign-in, not only when the
            // account really changes.
            AccountChanged?.Invoke(this, EventArgs.Empty);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            // HasError is computed from this field, so it is raised with it. A null or empty value
            // means no error.
            set { _errorMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasError)); }
        }

        public bool HasError => !string.IsNullOrEmpty(_errorMessage);
        /// <summary>
        /// These computed flags do not watch RevitTargets or item selection, so
        /// NotifyTargetsChanged must be called after either changes.
        /// </summary>
        public bool HasRevitDetected => RevitTargets.Any(target => target.CanSelect);
        public bool HasAnySelected => RevitTargets.Any(target => target.IsSelected);
        public int SelectedCount => RevitTargets.Count(target => target.IsSelected);

        public bool IsAlreadyInstalled
        {
            get => _isAlreadyInstalled;
            set
            {
                if (_isAlreadyInstalled == value)
                    return;
                _isAlreadyInstalled = value;
                OnPropertyChanged();
                // The dependent computed names are raised by hand because they read this field.
                OnPropertyChanged(nameof(CanBegin));
                OnPropertyChanged(nameof(CanUninstall));
                OnPropertyChanged(nameof(HasUpdate));
            }
        }

        public string InstalledVersion
        {
            get => _installedVersion;
            set { _installedVersion = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasUpdate)); }
        }

        public string LatestVersion
        {
            get => _latestVersion;
            set
            {
                _latestVersion = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasLatestVersion));
                OnPropertyChanged(nameof(HasUpdate));
                // A new latest version can change whether the current selection counts as
                // historical.
                OnPropertyChanged(nameof(IsSelectedHistoricalRelease));
            }
        }

        public ReleaseSelectionItem SelectedReleaseOption
        {
            get => _selectedReleaseOption;
            set
            {
                if (ReferenceEquals(_selectedReleaseOption, value))
                    return;
                _selectedReleaseOption = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSelectedHistoricalRelease));
            }
        }

        public bool CatalogLoadFailed
        {
            get => _catalogLoadFailed;
            private set { _catalogLoadFailed = value; OnPropertyChanged(); }
        }

        public string CatalogErrorMessage
        {
            get => _catalogErrorMessage;
            private set { _catalogErrorMessage = value; OnPropertyChanged(); }
        }

        public bool HasLatestVersion => !string.IsNullOrEmpty(_latestVersion);
        public bool HasReleaseOptions => ReleaseOptions.Count > 0;

        /// <summary>
        /// True for a selected entry that is neither the latest item nor the same version as the
        /// latest, compared ignoring case. With no selection it is false.
        /// </summary>
        public bool IsSelectedHistoricalRelease =>
            _selectedReleaseOption != null &&
            !_selectedReleaseOption.IsLatest &&
            !string.Equals(_selectedReleaseOption.Version, _latestVersion, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any difference counts, not only a newer version. A latest of "2.0" against an installed
        /// "2.1" still reports an update, while "1.2.0" against "1.2.0" does not.
        /// </summary>
        public bool HasUpdate => HasLatestVersion && IsAlreadyInstalled &&
            !string.Equals(_latestVersion, _installedVersion, StringComparison.OrdinalIgnoreCase);

        public bool CanBegin => HasRevitDetected && HasAnySelected;
        /// <summary>
        /// Uninstall needs only an existing install, not any selected targets.
        /// </summary>
        public bool CanUninstall => IsAlreadyInstalled;

        public void NotifyTargetsChanged()
        {
            OnPropertyChanged(nameof(HasRevitDetected));
            OnPropertyChanged(nameof(HasAnySelected));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(CanBegin));
        }

        public void SetReleaseOptions(string latestVersion, IReadOnlyList<ApprovedRelease> releases, bool isVietnamese,
            ApprovedRelease pendingRelease = null)
        {
            // The list is rebuilt from scratch on each call, in the order latest, then beta, then
            // the supplied releases.
            ReleaseOptions.Clear();

            if (!string.IsNullOrWhiteSpace(latestVersion))
            {
                // The latest entry carries only its version, with no Release record.
                var item = new ReleaseSelectionItem { IsLatest = true, Version = latestVersion };
                item.RefreshDisplay(isVietnamese);
                ReleaseOptions.Add(item);
            }

            // A pending release whose version equals the latest, ignoring case, is not listed a
            // second time as beta.
            if (pendingRelease != null &&
                !string.Equals(pendingRelease.Version, latestVersion, StringComparison.OrdinalIgnoreCase))
            {
                var pending = new ReleaseSelectionItem
                {
                    IsLatest = false,
                    IsPending = true,
                    Version = pendingRelease.Version,
                    Release = pendingRelease
                };
                pending.RefreshDisplay(isVietnamese);
                ReleaseOptions.Add(pending);
            }

            if (releases != null)
            {
                foreach (var release in releases)
                {
                    var item = new ReleaseSelectionItem
                    {
                        IsLatest = false,
                        Version = release.Version,
                        Release = release
                    };
                    item.RefreshDisplay(isVietnamese);
                    ReleaseOptions.Add(item);
                }
            }

            // The default choice prefers the beta entry and otherwise takes the first entry, which
            // is the latest when one was given. An empty list sets the selection to null.
            SelectedReleaseOption = ReleaseOptions.FirstOrDefault(option => option.IsPending) ??
                                    ReleaseOptions.FirstOrDefault();
            // Raised by hand because HasReleaseOptions reads the collection count, which this
            // class does not watch.
            OnPropertyChanged(nameof(HasReleaseOptions));
        }

        public void SetCatalogLoadFailed(bool failed, bool isVietnamese)
        {
            CatalogLoadFailed = failed;
            CatalogErrorMessage = failed
                ? (isVietnamese ? "Không lấy được danh sách phiên bản." : "Could not load the version list.")
                : string.Empty;
        }

        public void RefreshLocalization(bool isVietnamese)
        {
            foreach (var option in ReleaseOptions)
                option.RefreshDisplay(isVietnamese);

            // Setting the failure again rewrites the stored message in the new language. When the
            // flag is false there is no message to translate.
            if (CatalogLoadFailed)
                SetCatalogLoadFailed(true, isVietnamese);

            // Raised so bindings re-read the message from the localization resource.
            OnPropertyChanged(nameof(AccountErrorMessage));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
