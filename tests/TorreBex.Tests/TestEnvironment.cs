/*
 * Provides the single fixture for all test classes in the "TorreBex" collection. Parallel runs are
 * disabled for the whole assembly, because every test shares environment variables, the machine
 * registry and common folders. The constructor creates the home, redirects the folder variables
 * into it, starts the server on a free port and exports its URL. Each test class calls Reset in
 * its own constructor and then lays down files with AddRevit and PublishRelease. Dispose stops the
 * server, resets once more, deletes the home and clears the URL variable.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarvoroServer;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorreBex.Tests
{
    /// <summary>
    /// An empty class that ties the collection name to TestEnvironment. xUnit creates one fixture
    /// for all classes in the collection and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("TorreBex")]
    public sealed class TorreBexCollection : ICollectionFixture<TestEnvironment>
    {
    }

    /// <summary>
    /// One machine for all tests: a temporary home (user folders), a stand-in Revit found through
    /// ProgramW6432, and the stand-in GARVORO server that GARVORO_SERVER_URL points at.
    /// Under Mono CommonApplicationData is /usr/share and the machine registry lies in /etc/mono,
    /// so what the tests create there is removed again.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        public const string AdminEmail = "admin@garvoro.test";
        /// <summary>
        /// Records whether the common-data Autodesk folder existed before the tests ran. Reset
        /// deletes that folder only when the tests created it, so content already on the machine
        /// survives.
        /// </summary>
        private readonly bool _hadAutodesk;

        public TestEnvironment()
        {
            // A GUID-named folder, so separate runs never share a home.
            Home = Path.Combine(Path.GetTempPath(), "torrebex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            // Points the user folders that UserData and LocalData resolve through into the
            // temporary home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(Home, "ProgramFiles"));
            _hadAutodesk = Directory.Exists(CommonData("Autodesk"));

            // Asks the OS for a free loopback port and releases it so the server can bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new StandInServer(Path.Combine(Home, "server"), port, new[] { AdminEmail })
            {
                PollIntervalSeconds = 1
            };
            Server.Start();
            // Services read this variable to rebase their URLs onto the server.
            Environment.SetEnvironmentVariable("GARVORO_SERVER_URL", Server.BaseUrl);
        }

        public string Home { get; }
        public StandInServer Server { get; }
        public string ServerRoot => Path.Combine(Home, "server");
        /// <summary>
        /// Files written here are served under /garvoro-releases/, which is how PublishRelease
        /// builds its URLs.
        /// </summary>
        public string ReleaseStore => Path.Combine(ServerRoot, "garvoro-releases");

        public static string CommonData(params string[] parts) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine(parts));

        public static string UserData(params string[] parts) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Path.Combine(parts));

        public static string LocalData(params string[] parts) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine(parts));

        /// <summary>Each test starts on a clean machine.</summary>
        public void Reset()
        {
            // Deleting the server folder removes all published releases while the server keeps
            // running. The registry call passes false, so a missing key throws nothing.
            if (!_hadAutodesk) DeleteDirectory(CommonData("Autodesk"));
            DeleteDirectory(CommonData("GarvoRo"));
            foreach (var name in new[] { "config", "data", "ProgramFiles", "server" })
                DeleteDirectory(Path.Combine(Home, name));
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\GARVORO", false);
            // Restores the variable, which some tests overwrite or clear.
            Environment.SetEnvironmentVariable("GARVORO_SERVER_URL", Server.BaseUrl);
        }

        /// <summary>A stand-in Revit installation (Revit.exe under ProgramW6432\Autodesk\Revit {year}).</summary>
        public void AddRevit(string year)
        {
            // Creates the "Revit {year}" folder with a Revit.exe file in it, under the redirected
            // ProgramFiles.
            var folder = Path.Combine(Home, "ProgramFiles", "Autodesk", "Revit " + year);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Revit.exe"), "stand-in");
        }

        /// <summary>
        /// Lays a release into the store's folder (latest/ or staging/v{version}/) as a payload ZIP
        /// with one folder per year and a legacy version.json naming its SHA-256.
        /// </summary>
        public string PublishRelease(string folder, string version, string[] years, Action<ZipArchive> extra = null)
        {
            var directory = Path.Combine(ReleaseStore, folder.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(directory);
            var payload = Path.Combine(directory, "GarvoRo_Payload.zip");
            using (var zip = ZipFile.Open(payload, ZipArchiveMode.Create))
            {
                // The payload's own version.json holds only the version. The store-level manifest
                // written further down is a separate file.
                AddEntry(zip, "version.json", "{\"version\":\"" + version + "\"}");
                foreach (var year in years)
                {
                    AddEntry(zip, year + "/GarvoRoRevitAddin.addin",
                        "<?xml version=\"1.0\"?><RevitAddIns><AddIn Type=\"Application\"><Name>GARVORO</Name>" +
                        "<Assembly>GarvoRoRevitAddin.dll</Assembly><VendorId>GARVORO</VendorId></AddIn></RevitAddIns>");
                    AddEntry(zip, year + "/GarvoRoRevitAddin.dll", "add-in " + version + " for " + year);
                    AddEntry(zip, year + "/Resources/strings.txt", "resources " + version);
                }
                // Extra entries go in after the standard ones and before the archive closes, so
                // the hash below covers them.
                extra?.Invoke(zip);
            }

            var installer = Path.Combine(directory, "TorreBex.exe");
            File.WriteAllText(installer, "installer " + version);
            var url = Server.BaseUrl + "/garvoro-releases/" + folder + "/";
            // The hash is taken after the using block has closed the ZIP, so it matches the final
            // bytes. Any later change to the file breaks the match.
            var manifest = "{\"version\":\"" + version + "\"," +
                "\"payload_url\":\"" + url + "GarvoRo_Payload.zip\",\"payload_sha256\":\"" + Sha256(payload) + "\"," +
                "\"installer_url\":\"" + url + "TorreBex.exe\",\"installer_sha256\":\"" + Sha256(installer) + "\"," +
                "\"changelog\":\"Sửa lỗi\",\"changelog_en\":\"Fixes\"}";
            File.WriteAllText(Path.Combine(directory, "version.json"), manifest);
            return manifest;
        }

        public static void AddEntry(ZipArchive zip, string name, string content)
        {
            // UTF8Encoding(false) writes no byte-order mark, so an entry holds exactly its content
            // and string.Empty gives a zero-length entry.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write(content);
        }

        /// <summary>
        /// Lowercase hex without dashes. For example, BitConverter's "0A-FF" becomes "0aff".
        /// </summary>
        public static string Sha256(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Reset runs after the server stops and sets the URL variable again. That is why the
        /// variable is cleared last.
        /// </summary>
        public void Dispose()
        {
            Server.Dispose();
            Reset();
            DeleteDirectory(Home);
            Environment.SetEnvironmentVariable("GARVORO_SERVER_URL", null);
        }

        /// <summary>
        /// Deletes recursively and ignores a path that does not exist, which lets Reset run on a
        /// machine that is already clean.
        /// </summary>
        private static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }
}
