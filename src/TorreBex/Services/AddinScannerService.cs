using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorreBex.Models;

namespace TorreBex.Services
{
    /// <summary>
    /// Quét add-in Revit 2019–2027: thư mục Addins của máy và của người dùng hiện tại,
    /// các gói *.bundle trong ApplicationPlugins, và (tùy chọn) AddIns trong bản cài Revit.
    /// </summary>
    public sealed class AddinScannerService
    {
        private const string DisabledSuffix = ".zfoff";
        private static readonly string[] SupportedYears =
            { "2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027" };

        private static string MachineAddinsRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Revit", "Addins");

        private static string UserAddinsRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

        private static string[] ApplicationPluginsRoots => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "ApplicationPlugins"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins")
        };

        public List<InstalledAddin> Scan(bool includeRevitProduct)
        {
            var results = new List<InstalledAddin>();
            foreach (var year in SupportedYears)
            {
                var machineYear = Path.Combine(MachineAddinsRoot, year);
                var folders = new List<(string Folder, bool MachineWide)> { (machineYear, true) };
                var manifestFolder = RevitDetectorService.ResolveManifestFolder(year, machineYear);
                if (!PathEquals(manifestFolder, machineYear))
                    folders.Add((manifestFolder, true));
                folders.Add((Path.Combine(UserAddinsRoot, year), false));

                foreach (var (folder, machineWide) in folders)
                {
                    foreach (var manifest in EnumerateManifests(folder, SearchOption.TopDirectoryOnly))
                        results.Add(ReadManifest(manifest, year, machineWide, AddinSourceKind.AddinsFolder));
                }
            }

            foreach (var root in ApplicationPluginsRoots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (var bundle in Directory.GetDirectories(root, "*.bundle"))
                    results.AddRange(ScanBundle(bundle, PathEquals(root, ApplicationPluginsRoots[0])));
            }

            if (includeRevitProduct)
            {
                foreach (var revit in new RevitDetectorService().DetectInstalledVersions().Where(info => info.IsRevitInstalled))
                {
                    foreach (var manifest in EnumerateManifests(Path.Combine(revit.InstallPath, "AddIns"), SearchOption.AllDirectories))
                    {
                        var addin = ReadManifest(manifest, revit.Year, true, AddinSourceKind.RevitProduct);
                        addin.IsProtected = true;
                        results.Add(addin);
                    }
                }
            }

            return results;
        }

        /// <summary>A folder strictly inside the Addins\{year} folder that holds the manifest, with no reparse point on the way.</summary>
        public static bool IsSafeAssemblyFolder(string manifestPath, string revitYear, string folder)
        {
            try
            {
                var root = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(manifestPath)));
                if (!string.Equals(root.Name, revitYear, StringComparison.OrdinalIgnoreCase) ||
                    root.Parent == null ||
                    !string.Equals(root.Parent.Name, "Addins", StringComparison.OrdinalIgnoreCase))
                    return false;

                var current = new DirectoryInfo(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (!current.FullName.StartsWith(root.FullName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                    !current.Exists)
                    return false;
                for (; current != null && !PathEquals(current.FullName, root.FullName); current = current.Parent)
                {
                    if ((current.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                }
                return (root.Attributes & FileAttributes.ReparsePoint) == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>An existing *.bundle folder directly under one of the two ApplicationPlugins roots, not a reparse point.</summary>
        public static bool IsSafeBundleFolder(string bundleRoot)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bundleRoot)) return false;
                var info = new DirectoryInfo(Path.GetFullPath(bundleRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                return info.Exists &&
                       info.Name.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase) &&
                       info.Parent != null &&
                       ApplicationPluginsRoots.Any(root => PathEquals(root, info.Parent.FullName)) &&
                       (info.Attributes & FileAttributes.ReparsePoint) == 0;
            }
            catch
            {
                return false;
            }
        }

        private static IEnumerable<string> EnumerateManifests(string folder, SearchOption option)
        {
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            return Directory.GetFiles(folder, "*.addin", option)
                .Concat(Directory.GetFiles(folder, "*.addin" + DisabledSuffix, option))
                .Where(path => path.EndsWith(".addin", StringComparison.OrdinalIgnoreCase) ||
                               path.EndsWith(".addin" + DisabledSuffix, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private IEnumerable<InstalledAddin> ScanBundle(string bundleRoot, bool machineWide)
        {
            XDocument package;
            try { package = XDocument.Load(Path.Combine(bundleRoot, "PackageContents.xml")); }
            catch { yield break; }

            var canDelete = IsSafeBundleFolder(bundleRoot);
            var bundleSize = DirectorySize(bundleRoot);
            foreach (var components in package.Descendants().Where(e => e.Name.LocalName == "Components"))
            {
                var requirements = components.Elements().FirstOrDefault(e => e.Name.LocalName == "RuntimeRequirements");
                if (!string.Equals((string)requirements?.Attribute("Platform"), "Revit", StringComparison.OrdinalIgnoreCase))
                    continue;
                int min = ParseSeries((string)requirements.Attribute("SeriesMin"));
                int max = ParseSeries((string)requirements.Attribute("SeriesMax") ?? (string)requirements.Attribute("SeriesMin"));
                foreach (var entry in components.Elements().Where(e => e.Name.LocalName == "ComponentEntry"))
                {
                    var module = (string)entry.Attribute("ModuleName");
                    if (string.IsNullOrWhiteSpace(module) || !module.EndsWith(".addin", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var manifest = Path.GetFullPath(Path.Combine(bundleRoot, module.TrimStart('.', '/', '\\')));
                    if (!File.Exists(manifest) && File.Exists(manifest + DisabledSuffix))
                        manifest += DisabledSuffix;
                    if (!File.Exists(manifest)) continue;

                    foreach (var year in SupportedYears.Where(y => int.Parse(y) >= min && int.Parse(y) <= max))
                    {
                        var addin = ReadManifest(manifest, year, machineWide, AddinSourceKind.Bundle);
                        addin.BundleName = Path.GetFileNameWithoutExtension(bundleRoot);
                        addin.BundleRoot = bundleRoot;
                        addin.CanDeleteBundle = canDelete;
                        addin.SizeBytes = bundleSize;
                        yield return addin;
                    }
                }
            }
        }

        private static int ParseSeries(string series)
        {
            int year;
            return int.TryParse((series ?? string.Empty).TrimStart('R', 'r'), out year) ? year : 0;
        }

        private static InstalledAddin ReadManifest(string manifestPath, string year, bool machineWide, AddinSourceKind source)
        {
            var fileName = Path.GetFileName(manifestPath);
            var addin = new InstalledAddin
            {
                ManifestPath = manifestPath,
                RevitYear = year,
                IsMachineWide = machineWide,
                IsDisabled = fileName.EndsWith(DisabledSuffix, StringComparison.OrdinalIgnoreCase),
                IsGarvoro = fileName.StartsWith("GarvoRoRevitAddin", StringComparison.OrdinalIgnoreCase),
                Source = source,
                DisplayName = fileName.Substring(0, fileName.IndexOf(".addin", StringComparison.OrdinalIgnoreCase))
            };

            try
            {
                var elements = XDocument.Load(manifestPath).Root.Elements("AddIn").ToList();
                if (elements.Count == 0) throw new InvalidDataException("No AddIn element.");
                var first = elements[0];
                var name = FirstText(first, "Name", "Text");
                if (name != null) addin.DisplayName = name;
                addin.VendorName = FirstText(first, "VendorDescription", "VendorId");

                var manifestFolder = Path.GetDirectoryName(manifestPath);
                foreach (var assembly in elements.Select(e => (string)e.Element("Assembly")).Where(a => !string.IsNullOrWhiteSpace(a)))
                {
                    var assemblyPath = Path.GetFullPath(Path.Combine(manifestFolder, assembly.Trim()));
                    if (string.Equals(Path.GetFileName(assemblyPath), InstallerPayloadArchive.AssemblyFileName, StringComparison.OrdinalIgnoreCase))
                        addin.IsGarvoro = true;
                    var folder = Path.GetDirectoryName(assemblyPath);
                    var list = IsSafeAssemblyFolder(manifestPath, year, folder) ? addin.AssemblyFolders : addin.ExternalAssemblyFolders;
                    if (!list.Contains(folder, StringComparer.OrdinalIgnoreCase)) list.Add(folder);
                }
            }
            catch
            {
                addin.HasManifestError = true;
            }

            addin.CanDeleteAssemblyFolder = addin.AssemblyFolders.Count > 0;
            addin.SizeBytes = new FileInfo(manifestPath).Length + addin.AssemblyFolders.Sum(DirectorySize);
            return addin;
        }

        private static string FirstText(XElement addin, params string[] names)
        {
            return names.Select(n => ((string)addin.Element(n))?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }

        private static long DirectorySize(string folder)
        {
            try { return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); }
            catch { return 0; }
        }

        private static bool PathEquals(string first, string second)
        {
            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
