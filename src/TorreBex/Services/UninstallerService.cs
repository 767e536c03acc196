/*
 * Removes the add-in from the machine in a fixed order: stop the startup agent, take the payload
 * install lock, then delete the registry key, the .addin manifests, the per-year plugin folders,
 * the add-in's entries in MCP client config files, and its local data. Each of the five steps
 * checks cancellation first and reports progress as its index over five. File and registry
 * deletions sit in catch blocks that ignore failures, so a missing or locked item is skipped and
 * the run continues. Failing to get the lock aborts the uninstall before anything is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TorreBex.Services
{
    /// <summary>
    /// Dịch vụ gỡ cài đặt — dọn dẹp plugin và cấu hình.
    /// </summary>
    public class UninstallerService
    {
        private const string RegistryPath = @"SOFTWARE\GARVORO\RevitAddin";
        private const string RegistryParent = @"SOFTWARE\GARVORO";
        /// <summary>
        /// Each manifest and plugin-folder sweep walks these nine years; a year outside the list is
        /// never cleaned.
        /// </summary>
        private static readonly string[] SupportedYears =
            { "2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027" };
        /// <summary>
        /// Local endpoint that marks an MCP entry as the add-in's own; compared after trimming
        /// trailing slashes.
        /// </summary>
        private const string OwnedMcpUrl = "http://127.0.0.1:9765/mcp";

        /// <summary>
        /// Thực hiện gỡ cài đặt đầy đủ
        /// </summary>
        public async Task UninstallAsync(
            IProgress<(string TaskName, string Detail, double Progress)> progress,
            CancellationToken ct = default)
        {
            await Task.Run(() =>
            {
                // Runs before and outside the lock loop, so the agent is removed even when the
                // lock is never obtained and the method then throws.
                StartupUpdateService.RemoveAgent();
                PayloadInstallLock installLock = null;
                // Up to 20 tries with 250 ms sleeps, about five seconds in all; cancellation is
                // checked on every try, so cancelling here throws before any file is touched.
                for (var attempt = 0; attempt < 20 && installLock == null; attempt++)
                {
                    ct.ThrowIfCancellationRequested();
                    installLock = PayloadInstallLock.TryAcquire();
                    if (installLock == null) Thread.Sleep(250);
                }
                if (installLock == null)
                    throw new InvalidOperationException("GARVORO files are being changed by another installer. Please retry uninstall.");
                // The lock covers all five steps and is released even if a step throws or
                // cancellation is requested.
                using (installLock)
                {
                var step = 0;
                ct.ThrowIfCancellationRequested();
                // Progress before each step is step/5, giving 0, 0.2, 0.4, 0.6 and 0.8, then 1.0
                // at the end.
                progress?.Report(("Xóa registry entries", @"HKLM\SOFTWARE\GARVORO\RevitAddin", step / 5.0));
                DeleteRegistry();
                step++;

                ct.ThrowIfCancellationRequested();
                progress?.Report(("Xóa registration files", ".addin manifests", step / 5.0));
                DeleteManifests();
                step++;

                ct.ThrowIfCancellationRequested();
                progress?.Report(("Xóa files", "GarvoRoRevitAddin DLLs", step / 5.0));
                // Receives the current step and the total so its per-folder reports stay inside
                // this step's share of the bar.
                DeleteDllFolders(progress, step, 5);
                step++;

                ct.ThrowIfCancellationRequested();
                progress?.Report(("Xóa MCP configs", "Chỉ xóa garvoro-revit do GARVORO sở hữu", step / 5.0));
                RemoveMcpConfigs();
                step++;

                ct.ThrowIfCancellationRequested();
                progress?.Report(("Xóa local data", "RevitAddin", step / 5.0));
                DeleteOwnedLocalData();
                step++;

                // No cancellation check precedes this, so once local data has been removed the run
                // always reports completion.
                progress?.Report(("Hoàn tất", "Gỡ cài đặt xong", 1.0));
                }
            }, ct);
        }

        private static void DeleteRegistry()
        {
            try
            {
                // Passing false makes a missing key a no-op; any other error returns early and
                // leaves the parent key untouched.
                Registry.LocalMachine.DeleteSubKeyTree(RegistryPath, false);
            }
            catch
            {
                return;
            }

            // Chỉ xóa parent khi không còn dữ liệu khác của GARVORO.
            try
            {
                bool canDeleteParent;
                // Opened read-only and disposed before the delete, so no handle on the parent is
                // open when it is removed.
                using (var parent = Registry.LocalMachine.OpenSubKey(RegistryParent, false))
                {
                    canDeleteParent = parent != null
                        && parent.SubKeyCount == 0
                        && parent.ValueCount == 0;
                }
                if (canDeleteParent)
                    Registry.LocalMachine.DeleteSubKey(RegistryParent, false);
            }
            catch
            {
                // Chỉ là cleanup dư.
            }
        }

        /// <summary>
        /// For each supported year, deletes the manifest in the machine-wide year folder and, when
        /// RevitDetectorService resolves a different manifest folder for that year, there too. It
        /// then clears older manifests, DLLs and a subfolder from the per-user year folder, and
        /// finally the old per-user folder directly under Addins. Years that are not installed only
        /// meet missing paths, which the helpers skip.
        /// </summary>
        private static void DeleteManifests()
        {
            var machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins");
            var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins");

            foreach (var year in SupportedYears)
            {
                var machineYear = Path.Combine(machine, year);
                // Remove the documented name and the historical yearless manifest.
                TryDeleteFile(Path.Combine(machineYear, "GarvoRoRevitAddin.addin"));
                var manifestFolder = RevitDetectorService.ResolveManifestFolder(year, machineYear);
                // Both paths are normalized and compared ignoring case so the same folder spelled
                // differently is not handled twice; GetFullPath needs a non-null folder from the
                // resolver.
                if (!string.Equals(Path.GetFullPath(manifestFolder), Path.GetFullPath(machineYear), StringComparison.OrdinalIgnoreCase))
                    TryDeleteFile(Path.Combine(manifestFolder, "GarvoRoRevitAddin.addin"));

                // Also wipe any stale manifest the OLD installer wrote to the
                // per-year user folder, so uninstall leaves no duplicate load.
                var stale = Path.Combine(roaming, year);
                TryDeleteFile(Path.Combine(stale, "GarvoRoRevitAddin.addin"));
                // Year-suffixed manifest name, e.g. for 2025 the file name ends in 2025.addin.
                TryDeleteFile(Path.Combine(stale, "GarvoRoRevitAddin" + year + ".addin"));
                TryDeleteFile(Path.Combine(stale, "GarvoroMCP.2024.addin"));
                TryDeleteFile(Path.Combine(stale, "GarvoroMCP.2024.dll"));
                TryDeleteFile(Path.Combine(stale, "GarvoroMCP.Core.dll"));
                SafeDirectoryDelete.TryDelete(Path.Combine(stale, "GarvoroMCP"));
            }

            // Legacy folder directly under %AppData%\Autodesk\Revit\Addins\.
            SafeDirectoryDelete.TryDelete(Path.Combine(roaming, "GarvoroMCP"));
        }

        /// <summary>
        /// Removes only the machine-wide per-year plugin folders, reporting only for folders that
        /// exist, with a value inside the current step's fifth. Example: step 2 of 5 at year index
        /// 3 of 9 gives 2/5 + 3/9/5 ≈ 0.467.
        /// </summary>
        private static void DeleteDllFolders(IProgress<(string TaskName, string Detail, double Progress)> progress,
            int currentStep, int totalSteps)
        {
            var machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk", "Revit", "Addins");

            for (var i = 0; i < SupportedYears.Length; i++)
            {
                var folderPath = Path.Combine(machine, SupportedYears[i], "GarvoRoRevitAddin");
                if (Directory.Exists(folderPath))
                {
                    var p = (double)currentStep / totalSteps + (double)i / SupportedYears.Length / totalSteps;
                    progress?.Report(("Xóa files", $"Delete: {folderPath}", p));
                    SafeDirectoryDelete.TryDelete(folderPath);
                }
            }
        }

        /// <summary>
        /// Removes named subfolders, logs and cached settings and license files under the local,
        /// roaming and machine-wide data roots, then each root only if it is now empty.
        /// </summary>
        private static void DeleteOwnedLocalData()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoRo");
            SafeDirectoryDelete.TryDelete(Path.Combine(root, "RevitAddin"));
            SafeDirectoryDelete.TryDelete(Path.Combine(root, "AiDetailDrafter"));

            foreach (var fileName in new[] { "activity_log.json", "update-agent.log", "setup_error.log", "addin-manager.log" })
                TryDeleteFile(Path.Combine(root, fileName));

            var legacyMcpRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GARVORO");
            SafeDirectoryDelete.TryDelete(Path.Combine(legacyMcpRoot, "RevitMCP"));

            var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarvoRo");
            foreach (var cacheName in new[] { "settings.json", "license.jws", "revocations.json" })
                TryDeleteFile(Path.Combine(roaming, cacheName));
            SafeDirectoryDelete.TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarvoRoRevitAddin"));
            SafeDirectoryDelete.TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarvoRo", "RevitAddin"));
            // Roots are tried last because the children above must be gone for the empty check to
            // pass; any other file left in a root keeps it in place.
            TryDeleteEmptyDirectory(roaming);
            TryDeleteEmptyDirectory(root);
            TryDeleteEmptyDirectory(legacyMcpRoot);
            TryDeleteEmptyDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarvoRo"));
        }

        /// <summary>
        /// Xóa MCP config entry 'garvoro-revit' từ các file config
        /// </summary>
        private static void RemoveMcpConfigs()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var files = new[]
            {
                Path.Combine(appData, "Claude", "claude_desktop_config.json"),
                Path.Combine(userProfile, ".claude.json"),
                Path.Combine(userProfile, ".claude", "settings.json"),
                Path.Combine(userProfile, ".cursor", "mcp.json"),
                Path.Combine(appData, "Cursor", "mcp.json"),
                Path.Combine(userProfile, ".gemini", "antigravity", "mcp_config.json"),
                Path.Combine(userProfile, ".codeium", "windsurf", "mcp_config.json")
            };

            // Each file is handled on its own; a missing, unreadable or unowned file is skipped
            // without affecting the rest.
            foreach (var file in files)
                RemoveOwnedMcpEntryAtomically(file);
        }

        /// <summary>
        /// Rewrites a file only when it parses as a JSON object whose mcpServers object has a
        /// garvoro-revit key, matched ignoring case, that IsOwnedMcpEntry accepts. The new text
        /// goes to a uniquely named temp file beside the original, then File.Replace swaps it in
        /// and keeps the old content as a timestamped .bak, so the original is never left
        /// half-written. The finally block removes the temp file if the swap did not use it.
        /// </summary>
        private static void RemoveOwnedMcpEntryAtomically(string filePath)
        {
            if (!File.Exists(filePath)) return;
            var tempPath = filePath + ".garvoro-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var info = new FileInfo(filePath);
                // Empty files and files over 4 MiB are left alone; the serializer limit matches
                // that size.
                if (info.Length <= 0 || info.Length > 4 * 1024 * 1024) return;
                // The decoder throws on invalid bytes, so a file that is not valid UTF-8 ends in
                // the catch and stays unchanged.
                var content = File.ReadAllText(filePath, new UTF8Encoding(false, true));
                var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                var data = serializer.DeserializeObject(content) as Dictionary<string, object>;
                if (data == null || !data.TryGetValue("mcpServers", out var serversValue)
                    || !(serversValue is Dictionary<string, object> servers)) return;
                // The key is found ignoring case, but the stored spelling is the one removed.
                var garvoroKey = servers.Keys.FirstOrDefault(key =>
                    string.Equals(key, "garvoro-revit", StringComparison.OrdinalIgnoreCase));
                if (garvoroKey == null || !IsOwnedMcpEntry(servers[garvoroKey])) return;
                servers.Remove(garvoroKey);
                // The whole file is rebuilt from the parsed objects, so the user's original
                // whitespace and indentation are not kept.
                var updated = serializer.Serialize(data);
                File.WriteAllText(tempPath, updated, new UTF8Encoding(false));
                var backupPath = filePath + ".garvoro-uninstall-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
                    + "-" + Guid.NewGuid().ToString("N") + ".bak";
                File.Replace(tempPath, filePath, backupPath);
            }
            catch
            {
                // Leave unparseable or unexpected user config untouched.
            }
            finally { TryDeleteFile(tempPath); }
        }

        /// <summary>
        /// An entry counts as owned when it has garvoroOwned set to true, when its url or serverUrl
        /// equals the local endpoint ignoring case and trailing slashes, or when its command's file
        /// name is one of two bridge or server executables. Any other shape, including a non-object
        /// entry, returns false, so a user-defined server under the same key is kept.
        /// </summary>
        private static bool IsOwnedMcpEntry(object entryValue)
        {
            if (!(entryValue is Dictionary<string, object> entry)) return false;
            if (entry.TryGetValue("garvoroOwned", out var marker) && marker is bool owned && owned) return true;
            foreach (var key in new[] { "url", "serverUrl" })
            {
                if (entry.TryGetValue(key, out var value))
                {
                    var url = value as string;
                    if (url != null && string.Equals(url.TrimEnd('/'), OwnedMcpUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            string command = null;
            if (entry.TryGetValue("command", out var commandValue)) command = commandValue as string;
            if (command == null) return false;
            string fileName;
            // A command with characters that are invalid in a path makes GetFileName throw, and
            // the entry counts as not owned.
            try { fileName = Path.GetFileName(command); }
            catch { return false; }
            return string.Equals(fileName, "GarvoRoMcpBridge.exe", StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "GarvoRoMcpServer.exe", StringComparison.OrdinalIgnoreCase);
        }

        // --- Helpers ---

        private static void TryDeleteFile(string path)
        {
            try
            {
                // Clears the read-only attribute first because File.Delete refuses read-only
                // files; every error is ignored.
                if (!File.Exists(path)) return;
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                File.Delete(path);
            }
            catch
            {
                // Bỏ qua nếu không xóa được
            }
        }

        private static void TryDeleteEmptyDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path)) return;
                var directory = new DirectoryInfo(path);
                directory.Refresh();
                // A junction or symlink root is never removed, even when it looks empty.
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
                if (!directory.EnumerateFileSystemInfos().Any()) directory.Delete();
            }
            catch
            {
                // Shared GARVORO root may not be empty or may be in use.
            }
        }
    }
}
