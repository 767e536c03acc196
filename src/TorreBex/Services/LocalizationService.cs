/*
 * Supplies every piece of interface text in English or Vietnamese from one switch, so views can
 * bind to these properties and relabel themselves live. Each text property is a read-only getter
 * that picks one of two literals from _isVietnamese, so nothing is cached. The IsVietnamese setter
 * is the only place that raises change notifications, and it names each text property in turn so
 * that bound views re-read them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorreBex.Services
{
    public class LocalizationService : INotifyPropertyChanged
    {
        /// <summary>
        /// English is the default until IsVietnamese is set to true.
        /// </summary>
        private bool _isVietnamese = false;

        public bool IsVietnamese
        {
            get => _isVietnamese;
            // There is no check against the current value, so assigning the same value still
            // raises every notification. Every text property below must be listed here; one that
            // is left out would keep showing the old language in bound views after a switch.
            set
            {
                _isVietnamese = value;
                OnPropertyChanged(nameof(IsVietnamese));
                OnPropertyChanged(nameof(LangCode));
                OnPropertyChanged(nameof(Welcome));
                OnPropertyChanged(nameof(WelcomeSubtitle));
                OnPropertyChanged(nameof(UpdateTitle));
                OnPropertyChanged(nameof(InstallTitle));
                OnPropertyChanged(nameof(UpdateSubtitle));
                OnPropertyChanged(nameof(InstallSubtitle));
                OnPropertyChanged(nameof(AlreadyInstalledPrefix));
                OnPropertyChanged(nameof(InstalledVersionLabel));
                OnPropertyChanged(nameof(LatestVersionLabel));
                OnPropertyChanged(nameof(UpdateAvailableBadge));
                OnPropertyChanged(nameof(RevitSectionLabel));
                OnPropertyChanged(nameof(VersionSelectionLabel));
                OnPropertyChanged(nameof(ReinstallVersionBtn));
                OnPropertyChanged(nameof(SelectedSuffix));
                OnPropertyChanged(nameof(NotFound));
                OnPropertyChanged(nameof(Installed));
                OnPropertyChanged(nameof(InstallBtn));
                OnPropertyChanged(nameof(UpdateBtn));
                OnPropertyChanged(nameof(UpdateToBtn));
                OnPropertyChanged(nameof(UninstallBtn));
                OnPropertyChanged(nameof(StepSelect));
                OnPropertyChanged(nameof(StepInstall));
                OnPropertyChanged(nameof(StepUninstall));
                OnPropertyChanged(nameof(StepDone));
                OnPropertyChanged(nameof(CloseBtn));
                OnPropertyChanged(nameof(RetryBtn));
                OnPropertyChanged(nameof(CancelBtn));
                OnPropertyChanged(nameof(AccountLabel));
                OnPropertyChanged(nameof(AccountSignedOut));
                OnPropertyChanged(nameof(AccountSignInBtn));
                OnPropertyChanged(nameof(AccountSignOutBtn));
                OnPropertyChanged(nameof(AccountSourceInstaller));
                OnPropertyChanged(nameof(AccountSourceRevit));
                OnPropertyChanged(nameof(AccountSsoSignOutHint));
                OnPropertyChanged(nameof(AccountDeviceCodeHint));
                OnPropertyChanged(nameof(AccountSignInFailed));
                OnPropertyChanged(nameof(ReleaseAdminLabel));
                OnPropertyChanged(nameof(PromoteBtn));
                OnPropertyChanged(nameof(RevokeBtn));
                OnPropertyChanged(nameof(DiscardBtn));
                OnPropertyChanged(nameof(DoneStatus));
                OnPropertyChanged(nameof(ErrorStatus));
                OnPropertyChanged(nameof(CopyrightSuffix));
            }
        }

        /// <summary>
        /// Two-letter upper-case code of the active language, either VI or EN.
        /// </summary>
        public string LangCode => _isVietnamese ? "VI" : "EN";

        /// <summary>
        /// Welcome and InstallTitle, like WelcomeSubtitle and InstallSubtitle, return the same text
        /// in each language but are separate properties, so editing one of a pair does not change
        /// the other.
        /// </summary>
        public string Welcome => _isVietnamese ? "Cài đặt GARVORO" : "Install GARVORO";
        public string WelcomeSubtitle => _isVietnamese ? "Chọn các phiên bản Revit cần nạp add-in." : "Select the Revit versions that should load the add-in.";

        /// <summary>
        /// Separate title and subtitle pairs cover the update case and the first-install case.
        /// </summary>
        public string UpdateTitle => _isVietnamese ? "Cập nhật GARVORO" : "Update GARVORO";
        public string InstallTitle => _isVietnamese ? "Cài đặt GARVORO" : "Install GARVORO";
        
        public string UpdateSubtitle => _isVietnamese ? "Chọn các phiên bản Revit cần cập nhật add-in." : "Select the Revit versions that need the add-in update.";
        public string InstallSubtitle => _isVietnamese ? "Chọn các phiên bản Revit cần nạp add-in." : "Select the Revit versions that should load the add-in.";

        /// <summary>
        /// In English only the product name and "v" remain, while the Vietnamese form also says the
        /// product is already installed; both forms end in "v", so a version number can follow
        /// directly.
        /// </summary>
        public string AlreadyInstalledPrefix => _isVietnamese ? "Đã cài đặt GARVORO v" : "GARVORO v";
        public string InstalledVersionLabel => _isVietnamese ? "Đang cài" : "Installed version";
        public string LatestVersionLabel => _isVietnamese ? "Bản mới nhất" : "Latest version";
        public string UpdateAvailableBadge => _isVietnamese ? "Cập nhật" : "Update";
        public string RevitSectionLabel => _isVietnamese ? "Đã phát hiện Revit" : "Revit detected";
        public string VersionSelectionLabel => _isVietnamese ? "Phiên bản cài đặt" : "Version to install";
        public string ReinstallVersionBtn => _isVietnamese ? "Cài lại phiên bản này" : "Reinstall this version";

        /// <summary>
        /// Lowercase in both languages, unlike the label texts around it.
        /// </summary>
        public string SelectedSuffix => _isVietnamese ? "đã chọn" : "selected";

        public string NotFound => _isVietnamese ? "Không tìm thấy" : "Not found";
        /// <summary>
        /// Worded as a detection status ("Detected on this machine"), not as a statement that the
        /// add-in is installed.
        /// </summary>
        public string Installed => _isVietnamese ? "Đã phát hiện trong máy" : "Detected on this machine";

        public string InstallBtn => _isVietnamese ? "Cài đặt" : "Install";
        public string UpdateBtn => _isVietnamese ? "Cập nhật" : "Update";
        /// <summary>
        /// The text stops at "Update to" and carries no version number itself.
        /// </summary>
        public string UpdateToBtn => _isVietnamese ? "Cập nhật lên" : "Update to";
        public string UninstallBtn => _isVietnamese ? "Gỡ cài đặt" : "Uninstall";

        /// <summary>
        /// Short step names; StepInstall and StepUninstall repeat the texts of InstallBtn and
        /// UninstallBtn but are separate properties.
        /// </summary>
        public string StepSelect => _isVietnamese ? "Chọn bản" : "Select";
        public string StepInstall => _isVietnamese ? "Cài đặt" : "Install";
        public string StepUninstall => _isVietnamese ? "Gỡ cài đặt" : "Uninstall";
        public string StepDone => _isVietnamese ? "Hoàn tất" : "Done";

        public string CloseBtn => _isVietnamese ? "Đóng" : "Close";
        public string RetryBtn => _isVietnamese ? "Thử lại" : "Retry";
        public string CancelBtn => _isVietnamese ? "Hủy" : "Cancel";

        public string AccountLabel => _isVietnamese ? "Tài khoản" : "Account";
        public string AccountSignedOut => _isVietnamese ? "Chưa đăng nhập" : "Not signed in";
        public string AccountSignInBtn => _isVietnamese ? "Đăng nhập" : "Sign in";
        public string AccountSignOutBtn => _isVietnamese ? "Đăng xuất" : "Sign out";
        /// <summary>
        /// These two texts tell where the current sign-in came from: this installer or Revit.
        /// </summary>
        public string AccountSourceInstaller => _isVietnamese ? "Đăng nhập trong TorreBex" : "Signed in with TorreBex";
        public string AccountSourceRevit => _isVietnamese ? "Đăng nhập trong Revit" : "Signed in through Revit";
        /// <summary>
        /// Tells the user that signing out here leaves the Revit session active.
        /// </summary>
        public string AccountSsoSignOutHint => _isVietnamese ? "Phiên Revit vẫn còn. Muốn thoát hẳn, hãy đăng xuất trong Revit." : "The Revit session remains active. Sign out in Revit to sign out completely.";
        /// <summary>
        /// Ends with a colon, so a code shown after it completes the sentence.
        /// </summary>
        public string AccountDeviceCodeHint => _isVietnamese ? "Mở trang xác nhận trên Lanterna, đối chiếu đúng mã dưới đây rồi bấm Xác nhận:" : "Open the confirmation page on Lanterna, check that it shows this code, then confirm:";
        public string AccountSignInFailed => _isVietnamese ? "Không thể đăng nhập. Hãy thử lại hoặc kiểm tra trình duyệt." : "Sign-in could not be completed. Retry or check your browser.";

        /// <summary>
        /// Texts for release administration: promoting, revoking or discarding releases.
        /// </summary>
        public string ReleaseAdminLabel => _isVietnamese ? "Quản trị phát hành" : "Release admin";
        public string PromoteBtn => _isVietnamese ? "Phát hành bản chờ" : "Promote pending";
        public string RevokeBtn => _isVietnamese ? "Thu hồi bản đã chọn" : "Revoke selected";
        public string DiscardBtn => _isVietnamese ? "Hủy bản chờ" : "Discard pending";

        /// <summary>
        /// Short status words, one for success and one for failure.
        /// </summary>
        public string DoneStatus => _isVietnamese ? "Xong" : "Done";
        public string ErrorStatus => _isVietnamese ? "Lỗi" : "Error";

        public string CopyrightSuffix => _isVietnamese ? "Công nghệ cho Xây dựng" : "Technology for Construction";

        /// <summary>
        /// Raised only through OnPropertyChanged; handlers receive this instance and one property
        /// name per event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when no argument is given, but every
        /// call in the setter passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // With no handlers attached, the ?. operator makes this a no-op; the delegate is read
            // once, so a handler removed at the same moment cannot lead to a call through null.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
