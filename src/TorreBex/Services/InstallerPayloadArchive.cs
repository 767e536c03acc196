/*
 * Installs a release's payload zip into the plugin folder of each chosen Revit year.
 * GetReleaseAsync fetches a release manifest and verifies it. InstallAsync downloads the payload
 * into a temp folder of its own and checks its SHA-256, then, on a worker thread, takes a
 * cross-process install lock and runs each year through four phases: extract, place, register and
 * verify. A year whose step throws skips the later phases and is reported as failed, while the
 * other years carry on. If any year succeeds, the release version goes to the registry and the
 * channel is recorded; NeedsInstall later compares that registry value with a release and
 * re-checks the installed trees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TorreBex.Models;

namespace TorreBex.Services
{
    /// <summary>
    ///     The GarvoRo payload archive of a release: download, verify, extract,
    ///     place, register and verify it for each selected Revit year. The
    ///     wizard and the update agent both install through this class.
    ///     Progress reports (phase 0-4 as ProgressStepViewModel's install
    ///     phases, the Revit year or null, overall fraction 0-1).
    /// </summary>
    internal static class InstallerPayloadArchive
    {
        /// <summary>
        /// The year's add-in manifest is read as text, not extracted, and RegisterYear writes it
        /// into the manifest folder.
        /// </summary>
        internal const string ManifestFileName = "GarvoRoRevitAddin.addin";
        /// <summary>
        /// The file that every Assembly element in a registered manifest is pointed at, inside the
        /// plugin folder.
        /// </summary>
        internal const string AssemblyFileName = "GarvoRoRevitAddin.dll";
        /// <summary>
        /// Overall progress is split into five equal bands, one for each phase 0-4; phase p at
        /// target i of n reports (p + i/n) / 5.
        /// </summary>
        const int PhaseCount = 5;

        internal static bool IsCanonicalVersion(string value)
        {
            Version parsed;
            return !string.IsNullOrEmpty(value) &&
                   Version.TryParse(value, out parsed) &&
                   parsed.Revision >= 0 &&
                   string.Equals(parsed.ToString(4), value, StringComparison.Ordinal);
        }

        /// <summary>The channel's current release, or an older approved version from its staging folder.</summary>
        internal static async Task<VerifiedReleaseEnvelope> GetReleaseAsync(
            UpdateChannel channel,
            string version,
            CancellationToken cancellationToken)
        {
            // A null version means the channel's current manifest. Any other version reads the
            // staged manifest for that version, and the channel is not used to build that URL.
            string url = version == null
                ? UpdateChannelService.ManifestUrlFor(channel)
                : UpdateChannelService.StagedManifestUrlFor(version);
            using (HttpResponseMessage response = await LicenseValidatorService.SharedClient
                .GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                VerifiedReleaseEnvelope envelope = PayloadReleaseEnvelopePolicy.ParseAndVerifyOrThrow(json);
                // When no version was asked for, the envelope is checked against its own version.
                PayloadReleaseEnvelopePolicy.RequireForInstallationOrThrow(envelope, version ?? envelope.Version);
                // A staged manifest must name exactly the requested version (ordinal comparison),
                // so a manifest that was swapped or renamed is rejected.
                if (version != null && !string.Equals(envelope.Version, version, StringComparison.Ordinal))
                    throw new InvalidDataException("The release manifest names another version.");
                return envelope;
            }
        }

        /// <summary>
        ///     A lower installed version, or the same version whose installed tree
        ///     is incomplete, needs an install. Nothing installed needs nothing.
        /// </summary>
        internal static bool NeedsInstall(VerifiedReleaseEnvelope release, IEnumerable<RevitInstallInfo> installed)
        {
            Version current, offered;
            if (!installed.Any() || !Version.TryParse(new RegistrationService().GetInstalledVersion() ?? string.Empty, out current) ||
                !Version.TryParse(release.Version, out offered))
                return false;
            if (current < offered)
                return true;
            if (current > offered)
                return false;

            // At equal versions every target must still have a readable inventory, a manifest file
            // and files that match the inventory. The first target that fails any of these answers
            // true.
            foreach (RevitInstallInfo target in installed)
            {
                PayloadFileInventory inventory = PayloadFileInventory.TryRead(target.PluginFolder);
                try
                {
                    if (inventory == null || !File.Exists(target.ManifestPath))
                        return true;
                    inventory.VerifyDirectoryOrThrow(target.PluginFolder, target.Year);
                }
                catch (InvalidDataException)
                {
                    return true;
                }
            }
            return false;
        }

        internal static async Task<List<(string Year, bool Ok, LocalizedText Message)>> InstallAsync(
            VerifiedReleaseEnvelope release,
            UpdateChannel channel,
            IReadOnlyList<RevitInstallInfo> targets,
            IProgress<(int Phase, string Year, double Progress)> progress,
            CancellationToken cancellationToken)
        {
            // A fresh folder for each run, so the CreateNew download cannot collide with an
            // earlier file. The finally block removes it after success, failure or cancellation.
            string workDirectory = Path.Combine(Path.GetTempPath(), "GarvoRo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            try
            {
                string payloadPath = Path.Combine(workDirectory, "GarvoRo_Payload.zip");
                progress?.Report((0, null, 0));
                // Download progress is scaled into the first band, 0 to 0.2.
                await DownloadAsync(release.PayloadUrl, payloadPath, release.PayloadSha256,
                    fraction => progress?.Report((0, null, fraction / PhaseCount)),
                    cancellationToken).ConfigureAwait(false);

                progress?.Report((1, null, 1d / PhaseCount));
                // Extraction and file moves are synchronous, so they run on the thread pool. The
                // await sits inside the try, so the payload file exists until installation has
                // finished.
                return await Task.Run(() => InstallFromArchive(
                    payloadPath, release, channel, targets, progress, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                SafeDirectoryDelete.TryDelete(workDirectory);
            }
        }

        /// <summary>Downloads a release file; its SHA-256 must equal the release's.</summary>
        internal static async Task DownloadAsync(
            string url,
            string destination,
            string expectedSha256,
            Action<double> progress,
            CancellationToken cancellationToken)
        {
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using (HttpResponseMessage response = await LicenseValidatorService.SharedClient
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] buffer = new byte[81920];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        total += read;
                        // Progress is reported only when Content-Length is known and positive; a
                        // null length compares as false. Example: with 1,000,000 bytes, the first
                        // 81,920-byte chunk reports 0.08192, which InstallAsync shows overall as
                        // about 0.016.
                        if (length > 0)
                            progress?.Invoke(Math.Min(1d, (double)total / length.Value));
                    }
                }
            }

            // The hash is taken after both streams are closed. A null expected hash never matches,
            // and a mismatch leaves the file for the caller's cleanup.
            if (!string.Equals(PayloadReleasePolicy.ComputeSha256(destination), expectedSha256?.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded file does not match the release SHA-256.");
        }

        static List<(string Year, bool Ok, LocalizedText Message)> InstallFromArchive(
            string payloadPath,
            VerifiedReleaseEnvelope release,
            UpdateChannel channel,
            IReadOnlyList<RevitInstallInfo> targets,
            IProgress<(int Phase, string Year, double Progress)> progress,
            CancellationToken cancellationToken)
        {
            PayloadInstallLock installLock = null;
            // Up to 20 attempts 250 ms apart, about five seconds, before giving up. Cancellation
            // is checked on every attempt.
            for (int attempt = 0; attempt < 20 && installLock == null; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                installLock = PayloadInstallLock.TryAcquire();
                if (installLock == null) Thread.Sleep(250);
            }
            if (installLock == null)
                throw new InvalidOperationException("GARVORO files are being changed by another installer. Please retry.");

            // Each Revit year goes through the phases on its own: a failed year is
            // left out of the later phases and reported with its error.
            var errors = new Dictionary<string, Exception>();
            // The manifest text for each year, filled in phase 1 and read in phase 3. It only
            // holds years whose extraction succeeded.
            var manifests = new Dictionary<string, string>();
            void ForEachYear(int phase, Action<RevitInstallInfo> step)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Years that already failed are skipped, so a later phase never sees a year
                    // that had no manifest or staging folder.
                    if (errors.ContainsKey(targets[i].Year)) continue;
                    // Example: phase 2 with two targets reports 0.4 for the first and (2 + 0.5) /
                    // 5 = 0.5 for the second.
                    progress?.Report((phase, targets[i].Year, (phase + (double)i / targets.Count) / PhaseCount));
                    // Any exception from a step is recorded against that year. Cancellation is
                    // thrown outside this try, so it ends the whole install instead.
                    try { step(targets[i]); }
                    catch (Exception ex) { errors[targets[i].Year] = ex; }
                }
            }

            // The lock is held until the archive is closed and the staging folders are removed.
            using (installLock)
            using (ZipArchive archive = ZipFile.OpenRead(payloadPath))
            {
                try
                {
                    // An archive-wide inventory failure is not caught per year. It leaves this
                    // method after the finally block has cleaned the staging folders.
                    PayloadReleaseEnvelopePolicy.VerifyArchiveInventoryOrThrow(archive, release);
                    ForEachYear(1, target => manifests[target.Year] = ExtractYear(archive, release, target));
                    ForEachYear(2, target => PlaceYear(target));
                    ForEachYear(3, target => RegisterYear(target, manifests[target.Year]));
                    ForEachYear(4, target => VerifyYear(target));
                }
                finally
                {
                    // This runs for every target, including failed ones. After a successful
                    // PlaceYear the staging folder has already been moved away.
                    foreach (RevitInstallInfo target in targets)
                        SafeDirectoryDelete.TryDelete(StagingFolder(target));
                }
            }

            // Results follow the order of targets, so callers can match result i to target i.
            var results = targets.Select(target => errors.TryGetValue(target.Year, out Exception error)
                    ? (target.Year, false, new LocalizedText(
                        "Cài đặt thất bại: " + error.Message,
                        "Installation failed: " + error.Message))
                    : (target.Year, true, new LocalizedText(
                        "Đã cài GARVORO v" + release.Version + ".",
                        "GARVORO v" + release.Version + " installed.")))
                .ToList();
            // A single successful year is enough to record the new version and channel, even if
            // other years failed.
            if (results.Any(result => result.Item2))
            {
                new RegistrationService().SetInstalledVersion(release.Version);
                UpdateChannelService.TrySet(channel);
            }
            // The final report reads phase 4 with progress 1.
            progress?.Report((PhaseCount - 1, null, 1));
            return results;
        }

        /// <summary>
        /// The staging folder sits beside the plugin folder, in the same parent, so PlaceYear's
        /// Directory.Move is a rename on one volume.
        /// </summary>
        static string StagingFolder(RevitInstallInfo target) =>
            Path.GetFullPath(target.PluginFolder) + ".garvoro-staging";

        /// <summary>Extracts {year}/ into a staging folder beside the plugin folder; returns the year's manifest.</summary>
        static string ExtractYear(ZipArchive archive, VerifiedReleaseEnvelope release, RevitInstallInfo target)
        {
            // Example: year "2024" selects entries under "2024/".
            string prefix = target.Year + "/";
            string staging = StagingFolder(target);
            string stagingRoot = staging + Path.DirectorySeparatorChar;
            // Any staging folder left over from an earlier run is removed first, so ExtractToFile
            // can keep overwrite turned off.
            SafeDirectoryDelete.Delete(staging);
            Directory.CreateDirectory(staging);

            string manifest = null;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Backslash separators are normalised so entries written either way match the
                // prefix.
                string name = entry.FullName.Replace('\\', '/');
                // Entries of other years and directory entries are skipped.
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || name.EndsWith("/", StringComparison.Ordinal))
                    continue;
                // The manifest stays in memory and is never written to staging, so it is absent
                // from the plugin folder and its inventory.
                if (string.Equals(name, prefix + ManifestFileName, StringComparison.Ordinal))
                {
                    using (StreamReader reader = new StreamReader(entry.Open()))
                        manifest = reader.ReadToEnd();
                    continue;
                }

                // The resolved path must start with the staging root plus a separator. This
                // rejects "../" entries and sibling paths that merely share the folder name as a
                // prefix.
                string destination = Path.GetFullPath(Path.Combine(
                    staging, name.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar)));
                if (!destination.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A payload entry escapes its Revit " + target.Year + " folder.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                entry.ExtractToFile(destination, false);
            }
            // A year folder without its manifest fails only that year.
            if (manifest == null)
                throw new InvalidDataException("The payload has no add-in for Revit " + target.Year + ".");

            // Both the release inventory and the Authenticode signatures are checked on staged
            // files, before the existing plugin folder is touched.
            PayloadReleaseEnvelopePolicy.VerifyExtractedYearInventoryOrThrow(staging, target.Year, release);
            PayloadAuthenticodePolicy.VerifyDirectoryOrThrow(staging);
            return manifest;
        }

        /// <summary>Replaces the plugin folder with the verified files and records their inventory.</summary>
        static void PlaceYear(RevitInstallInfo target)
        {
            // The old folder is deleted first because Directory.Move fails when its destination
            // exists.
            string pluginFolder = Path.GetFullPath(target.PluginFolder);
            SafeDirectoryDelete.Delete(pluginFolder);
            Directory.Move(StagingFolder(target), pluginFolder);
            // The inventory lists every placed file by its path relative to the plugin folder (the
            // folder path plus one separator is removed) and by its size. VerifyYear and
            // NeedsInstall check against it.
            PayloadFileInventory.Write(pluginFolder, Directory
                .EnumerateFiles(pluginFolder, "*", SearchOption.AllDirectories)
                .Select(path => new PayloadFileInventoryItem
                {
                    RelativePath = path.Substring(pluginFolder.Length + 1),
                    Size = new FileInfo(path).Length
                })
                .ToList());
        }

        /// <summary>Writes the year's manifest with its Assembly pointing at the installed add-in.</summary>
        static void RegisterYear(RevitInstallInfo target, string manifest)
        {
            // Every Assembly element anywhere in the manifest gets the absolute path of the
            // installed add-in assembly.
            XDocument document = XDocument.Parse(manifest);
            foreach (XElement assembly in document.Descendants("Assembly"))
                assembly.Value = Path.Combine(Path.GetFullPath(target.PluginFolder), AssemblyFileName);
            // The manifest folder is created if missing, and Save overwrites any earlier manifest.
            Directory.CreateDirectory(target.ManifestFolder);
            document.Save(target.ManifestPath);
        }

        /// <summary>
        /// These are the same checks NeedsInstall makes, but failure throws, so phase 4 marks the
        /// year as failed.
        /// </summary>
        static void VerifyYear(RevitInstallInfo target)
        {
            PayloadFileInventory inventory = PayloadFileInventory.TryRead(target.PluginFolder);
            if (inventory == null || !File.Exists(target.ManifestPath))
                throw new InvalidDataException("The Revit " + target.Year + " installation could not be verified.");
            inventory.VerifyDirectoryOrThrow(target.PluginFolder, target.Year);
        }
    }
}
