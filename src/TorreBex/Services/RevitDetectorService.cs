/*
 * Reports, for each Revit year in a fixed list, where its add-in manifests belong and whether and
 * where Revit itself is installed. DetectInstalledVersions builds one record per year. It takes
 * the manifest folder from ResolveManifestFolder and the install folder from FindRevitInstallPath,
 * and creates the add-in and manifest folders along the way. The install search tries Program
 * Files folders, then the machine registry, then Program Files folders again with a looser check.
 * Each search and folder creation swallows its own errors, so a record comes back for every year
 * even when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using TorreBex.Models;

namespace TorreBex.Services
{
    public class RevitDetectorService
    {
        /// <summary>
        /// The one year whose manifests go under Program Files instead of the shared ProgramData
        /// add-ins folder.
        /// </summary>
        private const string ProgramFilesManifestYear = "2027";

        /// <summary>
        /// The order of this list sets the order of the returned records, one per entry.
        /// </summary>
        private static readonly string[] SupportedYears = { "2022", "2023", "2024", "2025", "2026", "2027" };

        /// <summary>
        /// Returns a record for every supported year, installed or not, and callers tell them apart
        /// by IsRevitInstalled. Example: with only Revit 2024 present, six records come back and
        /// only the 2024 one has an InstallPath.
        /// </summary>
        public List<RevitInstallInfo> DetectInstalledVersions()
        {
            var results = new List<RevitInstallInfo>();

            foreach (var year in SupportedYears)
            {
                var addinsFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Autodesk",
                    "Revit",
                    "Addins",
                    year);

                var info = new RevitInstallInfo
                {
                    Year = year,
                    AddinsFolder = addinsFolder,
                    ManifestFolder = ResolveManifestFolder(year, addinsFolder)
                };

                var installPath = FindRevitInstallPath(year);
                if (!string.IsNullOrEmpty(installPath))
                {
                    info.InstallPath = installPath;
                    info.IsRevitInstalled = true;
                }

                // Creation failures, such as lacking rights, are ignored, so a returned folder may
                // not exist.
                if (!Directory.Exists(info.AddinsFolder))
                {
                    try { Directory.CreateDirectory(info.AddinsFolder); } catch { }
                }

                // For every year except 2027 this is normally the AddinsFolder again, so it does
                // real work only for 2027.
                if (!Directory.Exists(info.ManifestFolder))
                {
                    try { Directory.CreateDirectory(info.ManifestFolder); } catch { }
                }

                results.Add(info);
            }

            return results;
        }

        /// <summary>
        /// Returns the first folder found, or null. Strict matches, meaning a folder that holds
        /// Revit.exe, are tried before loose ones where the folder only has to exist.
        /// </summary>
        private string FindRevitInstallPath(string year)
        {
            // First pass: a "Revit {year}" folder under a Program Files root counts only if it
            // holds Revit.exe.
            foreach (var programFilesRoot in GetProgramFilesRoots())
            {
                var candidate = Path.Combine(programFilesRoot, "Autodesk", $"Revit {year}");
                if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, "Revit.exe")))
                {
                    return candidate;
                }
            }

            // Second pass: both HKLM registry views, 64-bit first, so keys written under either
            // view are seen.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    // Any registry error, such as denied access, abandons the rest of this view
                    // and moves on to the next one.
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    {
                        foreach (var keyPath in new[]
                        {
                            $@"SOFTWARE\Autodesk\Revit\Autodesk Revit {year}",
                            $@"SOFTWARE\Autodesk\Revit\{year}",
                            $@"SOFTWARE\Autodesk\Revit {year}"
                        })
                        {
                            using (var key = baseKey.OpenSubKey(keyPath))
                            {
                                if (key == null)
                                {
                                    continue;
                                }

                                // A value counts only if it names an existing folder that holds
                                // Revit.exe.
                                foreach (var valueName in new[] { "InstallationLocation", "InstallPath", "ProductPath" })
                                {
                                    var value = key.GetValue(valueName) as string;
                                    if (!string.IsNullOrEmpty(value) &&
                                        Directory.Exists(value) &&
                                        File.Exists(Path.Combine(value, "Revit.exe")))
                                    {
                                        return value;
                                    }
                                }

                                // A key for this year exists but none of its values is usable, so
                                // any existing "Revit {year}" folder under a Program Files root is
                                // accepted without requiring Revit.exe.
                                foreach (var programFilesRoot in GetProgramFilesRoots())
                                {
                                    var candidate = Path.Combine(programFilesRoot, "Autodesk", $"Revit {year}");
                                    if (Directory.Exists(candidate))
                                    {
                                        return candidate;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Third pass, reached when no key matched: the same loose folder check, but skipping
            // the Program Files (x86) folder.
            var localProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            foreach (var root in GetProgramFilesRoots())
            {
                if (!string.IsNullOrEmpty(localProgramFilesX86) &&
                    string.Equals(root, localProgramFilesX86, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var candidate = Path.Combine(root, "Autodesk", $"Revit {year}");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Year 2027 gives "&lt;first Program Files root&gt;\Autodesk\Revit\Addins\2027". Any other
        /// year, or 2027 when no root is found, returns the fallback unchanged. The year comparison
        /// ignores case.
        /// </summary>
        internal static string ResolveManifestFolder(string year, string fallbackAddinsFolder)
        {
            if (!string.Equals(year, ProgramFilesManifestYear, StringComparison.OrdinalIgnoreCase))
            {
                return fallbackAddinsFolder;
            }

            var manifestRoot = GetProgramFilesManifestFolderRoot();
            if (!string.IsNullOrWhiteSpace(manifestRoot))
            {
                return Path.Combine(manifestRoot, year);
            }

            return fallbackAddinsFolder;
        }

        internal static string GetProgramFilesManifestFolderRoot()
        {
            // Takes only the first root, so the order built by GetProgramFilesRoots decides which
            // Program Files folder holds the manifests.
            var programFilesRoot = GetProgramFilesRoots().FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(programFilesRoot))
            {
                return Path.Combine(programFilesRoot, "Autodesk", "Revit", "Addins");
            }

            return null;
        }

        /// <summary>
        /// ProgramW6432 is read first so that, where it is set, the native Program Files folder
        /// leads the list even in a 32-bit process, whose ProgramFiles special folder points at the
        /// x86 folder.
        /// </summary>
        internal static IEnumerable<string> GetProgramFilesRoots()
        {
            var roots = new List<string>();
            AddRoot(Environment.GetEnvironmentVariable("ProgramW6432"));
            AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            AddRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            AddRoot(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));

            return roots;

            void AddRoot(string path)
            {
                // Unset or empty entries are dropped, and duplicates are matched ignoring case, so
                // a folder reached both by a variable and by a special folder appears once.
                if (!string.IsNullOrEmpty(path) && !roots.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    roots.Add(path);
                }
            }
        }
    }
}
