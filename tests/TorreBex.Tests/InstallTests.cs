/*
 * Runs the installer end to end against the shared test environment. Each test publishes releases
 * into the store and fetches one through InstallerPayloadArchive. It then installs into every year
 * the detector reports and checks the files, the rewritten manifests, the registry version and the
 * update channel. The constructor resets the machine and adds two years, 2024 and 2025, so every
 * test starts with exactly those two targets. RevitTargets builds a fresh detector on each call
 * rather than caching, so later calls see what earlier steps changed on disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Win32;
using TorreBex.Models;
using TorreBex.Services;
using Xunit;

namespace TorreBex.Tests
{
    /// <summary>
    /// Joins the collection whose definition binds the single TestEnvironment fixture, so this
    /// class shares one server and one temporary home with the other test classes.
    /// </summary>
    [Collection("TorreBex")]
    public class InstallTests
    {
        private readonly TestEnvironment _env;

        /// <summary>
        /// xUnit builds a new instance for each test, so the reset and both AddRevit calls run
        /// before every test.
        /// </summary>
        public InstallTests(TestEnvironment env)
        {
            _env = env;
            env.Reset();
            env.AddRevit("2024");
            env.AddRevit("2025");
        }

        /// <summary>
        /// Keeps only detected entries with IsRevitInstalled, which here are the two years added in
        /// the constructor.
        /// </summary>
        private static List<RevitInstallInfo> RevitTargets() =>
            new RevitDetectorService().DetectInstalledVersions().Where(info => info.IsRevitInstalled).ToList();

        /// <summary>
        /// A null version selects the release in latest/. The result holds one tuple per target
        /// with its year, success flag and message.
        /// </summary>
        private static async Task<List<(string Year, bool Ok, LocalizedText Message)>> InstallLatestAsync()
        {
            var release = await InstallerPayloadArchive.GetReleaseAsync(UpdateChannel.Stable, null, CancellationToken.None);
            return await InstallerPayloadArchive.InstallAsync(release, UpdateChannel.Stable, RevitTargets(), null, CancellationToken.None);
        }

        [Fact]
        public async Task InstallsTheLatestReleaseIntoEachRevitYear()
        {
            // Adds a file under 2024/Resources that has no counterpart in 2025, so the install
            // must cope with year folders that differ.
            _env.PublishRelease("latest", "1.2.0.0", new[] { "2024", "2025" },
                zip => TestEnvironment.AddEntry(zip, "2024/Resources/empty.txt", string.Empty));

            var results = await InstallLatestAsync();

            Assert.Equal(new[] { "2024", "2025" }, results.Select(r => r.Year));
            // Message.En becomes the assertion's failure text, so a failing year reports why it
            // failed.
            Assert.All(results, r => Assert.True(r.Ok, r.Message.En));
            foreach (var target in RevitTargets())
            {
                Assert.Equal("add-in 1.2.0.0 for " + target.Year, File.ReadAllText(Path.Combine(target.PluginFolder, "GarvoRoRevitAddin.dll")));
                Assert.True(File.Exists(Path.Combine(target.PluginFolder, "Resources", "strings.txt")));
                // The payload's manifest names the assembly as a bare file name. After install it
                // must hold the full path inside the plugin folder.
                Assert.Equal(Path.Combine(target.PluginFolder, "GarvoRoRevitAddin.dll"),
                    XDocument.Load(target.ManifestPath).Descendants("Assembly").Single().Value);
            }
            Assert.Equal("1.2.0.0", new RegistrationService().GetInstalledVersion());
            Assert.Equal(UpdateChannel.Stable, UpdateChannelService.Current);
        }

        [Fact]
        public async Task OlderApprovedVersionIsReadFromItsStagingFolder()
        {
            _env.PublishRelease("latest", "1.2.0.0", new[] { "2024" });
            // Older versions live under staging/v{version}, beside the newer release in latest/.
            _env.PublishRelease("staging/v1.1.0.0", "1.1.0.0", new[] { "2024" });

            Assert.Equal("1.1.0.0", (await InstallerPayloadArchive.GetReleaseAsync(UpdateChannel.Stable, "1.1.0.0", CancellationToken.None)).Version);
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                InstallerPayloadArchive.GetReleaseAsync(UpdateChannel.Stable, "1.0.0.0", CancellationToken.None));
        }

        [Fact]
        public async Task PayloadWhoseHashDiffersInstallsNothing()
        {
            _env.PublishRelease("latest", "1.2.0.0", new[] { "2024", "2025" });
            // Appending bytes after the manifest recorded the payload's SHA-256 makes the
            // downloaded file's hash disagree with it.
            File.AppendAllText(Path.Combine(_env.ReleaseStore, "latest", "GarvoRo_Payload.zip"), "tampered");

            // The hash failure throws before any year is touched. Both targets stay without the
            // add-in and no version is registered.
            await Assert.ThrowsAsync<InvalidDataException>(InstallLatestAsync);

            Assert.All(RevitTargets(), target => Assert.False(target.IsAddinInstalled));
            Assert.Null(new RegistrationService().GetInstalledVersion());
        }

        [Fact]
        public async Task EntryThatEscapesItsYearFolderIsRefused()
        {
            // The ".." segments make this entry resolve above the 2024 folder once it is
            // extracted.
            _env.PublishRelease("latest", "1.2.0.0", new[] { "2024", "2025" },
                zip => TestEnvironment.AddEntry(zip, "2024/../../escaped.dll", "outside"));

            var results = await InstallLatestAsync();

            // Only 2024 fails while 2025 still installs, so an escaping entry refuses its own year
            // and not the whole release.
            var refused = results.Single(r => r.Year == "2024");
            Assert.False(refused.Ok);
            Assert.Contains("escapes", refused.Message.En);
            Assert.True(results.Single(r => r.Year == "2025").Ok);
            Assert.False(RevitTargets().Single(t => t.Year == "2024").IsAddinInstalled);
            // Searches the entire common-data Autodesk tree so the escaped file is caught wherever
            // it might have landed.
            Assert.Empty(Directory.GetFiles(TestEnvironment.CommonData("Autodesk"), "escaped.dll", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task AgentSeesAnOlderOrIncompleteInstallAsNeedingAnInstall()
        {
            _env.PublishRelease("latest", "1.2.0.0", new[] { "2024", "2025" });
            await InstallLatestAsync();
            var release = await InstallerPayloadArchive.GetReleaseAsync(UpdateChannel.Stable, null, CancellationToken.None);
            var installed = RevitTargets();

            // Right after a full install nothing is needed. Deleting one resource file of the
            // second target makes NeedsInstall true.
            Assert.False(InstallerPayloadArchive.NeedsInstall(release, installed));
            File.Delete(Path.Combine(installed[1].PluginFolder, "Resources", "strings.txt"));
            Assert.True(InstallerPayloadArchive.NeedsInstall(release, installed));

            new RegistrationService().SetInstalledVersion("1.1.0.0");
            // The resource file is still missing here, and the registered version is now lower
            // than the release's 1.2.0.0.
            Assert.True(InstallerPayloadArchive.NeedsInstall(release, installed));
            // With no targets at all, NeedsInstall reports false even though the state above would
            // need an install.
            Assert.False(InstallerPayloadArchive.NeedsInstall(release, new RevitInstallInfo[0]));
        }

        [Fact]
        public async Task UninstallRemovesWhatTheInstallPlacedAndKeepsForeignMcpEntries()
        {
            _env.PublishRelease("latest", "1.2.0.0", new[] { "2024", "2025" });
            await InstallLatestAsync();
            // Writes an MCP config whose garvoro-revit entry points at some other command. The
            // uninstaller must leave that file byte-for-byte unchanged.
            var mcpConfig = TestEnvironment.UserData("Claude", "claude_desktop_config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(mcpConfig));
            const string foreign = "{\"mcpServers\":{\"garvoro-revit\":{\"command\":\"C:\\\\Tools\\\\someone-else.exe\"}}}";
            File.WriteAllText(mcpConfig, foreign);

            await new UninstallerService().UninstallAsync(null);

            foreach (var target in RevitTargets())
            {
                Assert.False(Directory.Exists(target.PluginFolder));
                Assert.False(File.Exists(target.ManifestPath));
            }
            // The uninstall also deletes the registry key where the installed version was
            // recorded.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\GARVORO\RevitAddin"));
            Assert.Equal(foreign, File.ReadAllText(mcpConfig));
        }
    }
}
