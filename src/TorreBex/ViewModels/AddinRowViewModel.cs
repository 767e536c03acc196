/*
 * Wraps one installed add-in manifest for display and selection, reading most values straight from
 * the InstalledAddin model. Labels are localized in Vietnamese or English according to the
 * _english flag. Selection is forced off for locked manifests, whatever the caller sets. After an
 * operation, the owner reports the outcome through ApplyResult or ApplySkipped, and the stored
 * outcome lets ApplyLanguage re-pick the message in the other language later. Change events for
 * computed properties are raised by hand, since those properties have no setters of their own.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TorreBex.Models;

namespace TorreBex.ViewModels
{
    internal sealed class AddinRowViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _english;
        private string? _operationMessage;
        private bool _operationOk;
        /// <summary>
        /// The last operation outcome is kept so its message can be re-localized; it is cleared
        /// when a skip is recorded.
        /// </summary>
        private AddinOperationResult? _result;
        private bool _isSkipped;
        /// <summary>
        /// Both languages of the skip reason are kept so ApplyLanguage can switch between them.
        /// </summary>
        private string? _skippedVi;
        private string? _skippedEn;

        public AddinRowViewModel(InstalledAddin model, bool english)
        {
            Model = model ?? throw new System.ArgumentNullException(nameof(model));
            _english = english;
        }

        public InstalledAddin Model { get; }

        public string DisplayName => Model.DisplayName;
        public string VendorName => Model.VendorName;
        public string RevitYear => Model.RevitYear;
        public string ManifestPath => Model.ManifestPath;
        /// <summary>
        /// A manifest is locked when any of these three flags is set, and locked rows can never
        /// become checked.
        /// </summary>
        public bool IsLocked => Model.IsGarvoro || Model.HasManifestError || Model.IsProtected;
        public bool CanSelect => !IsLocked;
        public bool IsDisabled => Model.IsDisabled;
        public bool OperationOk => _operationOk;
        public bool IsSkipped => _isSkipped;

        public string? OperationMessage => _operationMessage;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting true on a locked row is coerced to false, and no event is raised when
                // the stored value does not change.
                var next = value && CanSelect;
                if (_isChecked == next)
                {
                    return;
                }

                _isChecked = next;
                OnPropertyChanged();
            }
        }

        public string SourceText
        {
            get
            {
                // Any kind other than the two named ones falls to the default label.
                switch (Model.Source)
                {
                    case AddinSourceKind.Bundle:
                        return Text("Gói bundle", "Bundle package");
                    case AddinSourceKind.RevitProduct:
                        return Text("Thành phần Revit", "Revit component");
                    default:
                        return Text("Thư mục Addins", "Addins folder");
                }
            }
        }

        /// <summary>
        /// Empty for the enum's zero value; otherwise a bullet followed by the localized source
        /// label.
        /// </summary>
        public string SourceTag => Model.Source != default(AddinSourceKind) ? "· " + SourceText : string.Empty;

        /// <summary>
        /// Blank parts are skipped before joining with spaces; because SourceText is localized, a
        /// search for the source label matches only in the current language.
        /// </summary>
        public string SearchHaystack
            => string.Join(
                " ",
                new[] { Model.DisplayName, Model.VendorName, Model.BundleName, Model.ManifestPath, Model.RevitYear, SourceText }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

        public string SizeText
        {
            get
            {
                // Same thresholds as the matrix line: 5,242,880 bytes is not below 1024 × 1024 but
                // is below 1024³, so it prints "5.0 MB".
                var bytes = Model.SizeBytes;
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
                // Checks run in this order, so a manifest with several flags shows the first
                // match. "Registration only" covers non-bundle manifests that list at least one
                // external assembly folder and cannot delete their assembly folder.
                if (Model.IsGarvoro)
                {
                    return Text("Được bảo vệ", "Protected");
                }

                if (Model.IsProtected)
                {
                    return Text("Chỉ xem", "Read-only");
                }

                if (Model.HasManifestError)
                {
                    return Text("Lỗi manifest", "Manifest error");
                }

                if (Model.Source != AddinSourceKind.Bundle && !Model.CanDeleteAssemblyFolder
                    && Model.ExternalAssemblyFolders.Count > 0)
                {
                    return Text("Chỉ gỡ đăng ký", "Registration only");
                }

                return Model.IsDisabled
                    ? Text("Đã tạm tắt", "Disabled")
                    : Text("Đang bật", "Enabled");
            }
        }

        /// <summary>
        /// Depends only on Model.IsMachineWide.
        /// </summary>
        public string ScopeTooltip => Model.IsMachineWide
            ? Text("Mọi người dùng", "All users")
            : Text("Người dùng hiện tại", "Current user");

        private string Text(string vi, string en) => new LocalizedText(vi, en).Get(_english);

        public void ApplyLanguage(bool english)
        {
            if (_english == english)
            {
                return;
            }

            _english = english;
            // A stored result takes priority over a skip; with neither, the message stays as it
            // is.
            if (_result != null)
            {
                _operationMessage = _english ? _result.MessageEn : _result.MessageVi;
            }
            else if (_isSkipped)
            {
                _operationMessage = _english ? _skippedEn : _skippedVi;
            }

            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(SourceText));
            OnPropertyChanged(nameof(SourceTag));
            OnPropertyChanged(nameof(ScopeTooltip));
            OnPropertyChanged(nameof(OperationMessage));
        }

        /// <summary>
        /// Clears any earlier result so ApplyLanguage uses the skip texts, and marks the operation
        /// as not OK.
        /// </summary>
        public void ApplySkipped(string vi, string en)
        {
            _result = null;
            _skippedVi = vi;
            _skippedEn = en;
            _operationOk = false;
            _isSkipped = true;
            _operationMessage = _english ? en : vi;
            OnPropertyChanged(nameof(OperationOk));
            OnPropertyChanged(nameof(IsSkipped));
            OnPropertyChanged(nameof(OperationMessage));
        }

        /// <summary>
        /// A null result is ignored and leaves the previous outcome in place.
        /// </summary>
        public void ApplyResult(AddinOperationResult result)
        {
            if (result == null)
            {
                return;
            }

            _result = result;
            _isSkipped = false;
            _operationOk = result.Ok;
            _operationMessage = _english ? result.MessageEn : result.MessageVi;
            OnPropertyChanged(nameof(OperationOk));
            OnPropertyChanged(nameof(OperationMessage));
            // StatusText, IsDisabled and ManifestPath read from Model, so they are re-raised so
            // that bindings pick up model changes made by the operation.
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsDisabled));
            OnPropertyChanged(nameof(ManifestPath));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
