using System.Collections.Generic;

namespace TorreBex.Models
{
    /// <summary>Nguồn manifest đã cấu hình. Ở mode Cả hai folder thật giữ nguyên.</summary>
    public enum AddinSourceKind
    {
        /// <summary>Manifest nằm trực tiếp trong thư mục Addins của một năm Revit.</summary>
        AddinsFolder = 0,
        /// <summary>Bao gồm ProgramData, AppData và junction merge cũ.</summary>
        Merged = 1,
        /// <summary>Nằm dưới folder Addins của AppData.</summary>
        Personal = 2,
        /// <summary>Nằm dưới folder Addins của ProgramData.</summary>
        AllUsers = 3,
        /// <summary>Manifest do một gói *.bundle trong ApplicationPlugins khai báo.</summary>
        Bundle = 4,
        /// <summary>Add-in đi kèm bản cài Revit (chỉ xem).</summary>
        RevitProduct = 5
    }

    /// <summary>Mô tả add-in Revit cài cấu hình ngoài Setup GARVORO.</summary>
    public class InstalledAddin
    {
        public string ManifestPath { get; set; }
        public string DisplayName { get; set; }
        public string VendorName { get; set; }
        public string RevitYear { get; set; }
        public bool IsMachineWide { get; set; }
        public bool IsDisabled { get; set; }
        public bool IsGarvoro { get; set; }
        public bool HasManifestError { get; set; }
        public long SizeBytes { get; set; }
        public bool CanDeleteAssemblyFolder { get; set; }
        /// <summary>
        /// Both folder lists start empty rather than null, so callers can enumerate or add without
        /// a null check.
        /// </summary>
        public List<string> AssemblyFolders { get; set; } = new List<string>();
        public List<string> ExternalAssemblyFolders { get; set; } = new List<string>();
        /// <summary>
        /// An unset Source reads as AddinsFolder, the enum's zero value.
        /// </summary>
        public AddinSourceKind Source { get; set; }
        public string BundleName { get; set; }
        public string BundleRoot { get; set; }
        public bool CanDeleteBundle { get; set; }
        public bool IsProtected { get; set; }
    }
}
