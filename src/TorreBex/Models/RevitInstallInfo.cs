/*
 * Describes one Revit year's folders and derives from them the add-in's manifest path and plugin
 * folder.
 */
using System.IO;

namespace TorreBex.Models
{
    /// <summary>
    /// Thông tin Revit đã cài đặt trên máy
    /// </summary>
    public class RevitInstallInfo
    {
        public string Year { get; set; }
        public string InstallPath { get; set; }
        public string AddinsFolder { get; set; }
        public string ManifestFolder { get; set; }
        public bool IsRevitInstalled { get; set; }
        public string ManifestPath => Path.Combine(ManifestFolder, "GarvoRoRevitAddin.addin");
        public string PluginFolder => Path.Combine(AddinsFolder, "GarvoRoRevitAddin");
        /// <summary>
        /// Checks the disk on every read; the manifest alone or the DLL alone is enough to count as
        /// installed.
        /// </summary>
        public bool IsAddinInstalled =>
            File.Exists(ManifestPath) ||
            File.Exists(Path.Combine(PluginFolder, "GarvoRoRevitAddin.dll"));
    }
}
