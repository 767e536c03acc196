/*
 * Tests of add-in discovery and management on a faked machine. The helpers write .addin manifests,
 * placeholder assembly folders and a bundle with PackageContents.xml under the test environment's
 * common and user data folders. Each test scans with AddinScannerService, feeds the InstalledAddin
 * results to AddinManagerService to disable, enable or uninstall, and then checks the files left
 * on disk. One test instead checks that view models raise a change notification on a language
 * switch. The shared TestEnvironment is reset before every test.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorreBex.Models;
using TorreBex.Services;
using TorreBex.ViewModels;
using Xunit;

namespace TorreBex.Tests
{
    [Collection("TorreBex")]
    public class AddinManagerTests
    {
        private readonly TestEnvironment _env;

        public AddinManagerTests(TestEnvironment env)
        {
            _env = env;
            env.Reset();
        }

        /// <summary>
        /// Writes a minimal RevitAddIns document with a single Application AddIn and returns its
        /// path. A relative assembly such as "Acme/Tool.dll" in Addins/2024 points at the folder
        /// Addins/2024/Acme.
        /// </summary>
        private static string Manifest(string folder, string fileName, string assembly, string name = "Acme Tools")
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            File.WriteAllText(path, "<?xml version=\"1.0\"?><RevitAddIns><AddIn Type=\"Application\"><Name>" + name +
                "</Name><Assembly>" + assembly + "</Assembly><VendorId>ACME</VendorId><VendorDescription>Acme Inc.</VendorDescription></AddIn></RevitAddIns>");
            return path;
        }

        /// <summary>
        /// Tool.dll holds plain text rather than a real assembly. The tests rely only on the folder
        /// and file being present.
        /// </summary>
        private static string AssemblyFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Tool.dll"), "binary");
            return folder;
        }

        private string MachineAddins(string year) => TestEnvironment.CommonData("Autodesk", "Revit", "Addins", year);

        /// <summary>
        /// The bundle's manifest lies in Contents/2024, and PackageContents.xml lists it for R2024
        /// only, as SeriesMin and SeriesMax are equal.
        /// </summary>
        private string Bundle()
        {
            var root = TestEnvironment.CommonData("Autodesk", "ApplicationPlugins", "Widget.bundle");
            Manifest(Path.Combine(root, "Contents", "2024"), "Widget.addin", "Widget.dll", "Widget");
            File.WriteAllText(Path.Combine(root, "PackageContents.xml"),
                "<ApplicationPackage><Components><RuntimeRequirements Platform=\"Revit\" SeriesMin=\"R2024\" SeriesMax=\"R2024\" />" +
                "<ComponentEntry ModuleName=\"./Contents/2024/Widget.addin\" /></Components></ApplicationPackage>");
            return root;
        }

        /// <summary>
        /// Single throws unless exactly one scanned add-in has this manifest file name.
        /// </summary>
        private static InstalledAddin Find(string manifestName) =>
            new AddinScannerService().Scan(false).Single(a => Path.GetFileName(a.ManifestPath) == manifestName);

        [Fact]
        public void ScanFindsMachineUserDisabledAndBundleAddins()
        {
            AssemblyFolder(Path.Combine(MachineAddins("2024"), "Acme"));
            Manifest(MachineAddins("2024"), "Acme.addin", "Acme/Tool.dll");
            Manifest(TestEnvironment.UserData("Autodesk", "Revit", "Addins", "2025"), "Personal.addin.zfoff", "Personal.dll", "Personal");
            Manifest(MachineAddins("2024"), "GarvoRoRevitAddin.addin", "GarvoRoRevitAddin/GarvoRoRevitAddin.dll", "GARVORO");
            // Unclosed XML. The scan must still list it, flagged with HasManifestError, instead of
            // failing.
            File.WriteAllText(Path.Combine(MachineAddins("2024"), "Broken.addin"), "<RevitAddIns><AddIn>");
            var bundle = Bundle();

            var found = new AddinScannerService().Scan(false).ToDictionary(a => Path.GetFileName(a.ManifestPath));

            var acme = found["Acme.addin"];
            Assert.Equal(("Acme Tools", "Acme Inc.", "2024", AddinSourceKind.AddinsFolder), (acme.DisplayName, acme.VendorName, acme.RevitYear, acme.Source));
            Assert.True(acme.IsMachineWide && acme.CanDeleteAssemblyFolder);
            Assert.Equal(Path.Combine(MachineAddins("2024"), "Acme"), Assert.Single(acme.AssemblyFolders));
            // The .zfoff suffix marks a disabled manifest, which DisableThenEnable shows is made
            // by renaming. This one sits under user data, so it is not machine-wide.
            var personal = found["Personal.addin.zfoff"];
            Assert.True(personal.IsDisabled);
            Assert.False(personal.IsMachineWide);
            Assert.Equal("2025", personal.RevitYear);
            Assert.True(found["GarvoRoRevitAddin.addin"].IsGarvoro);
            Assert.True(found["Broken.addin"].HasManifestError);
            var widget = found["Widget.addin"];
            // BundleName is "Widget", taken from the Widget.bundle folder, and BundleRoot is that
            // folder.
            Assert.Equal((AddinSourceKind.Bundle, "Widget", bundle), (widget.Source, widget.BundleName, widget.BundleRoot));
            Assert.True(widget.CanDeleteBundle);
        }

        [Fact]
        public async Task DisableThenEnableRenamesTheManifestAndBack()
        {
            var path = Manifest(MachineAddins("2024"), "Acme.addin", "Acme/Tool.dll");
            var manager = new AddinManagerService();
            var addin = Find("Acme.addin");

            // Disabling renames Acme.addin to Acme.addin.zfoff, and a new scan reports that
            // manifest as disabled.
            Assert.True((await manager.DisableAsync(new[] { addin }, null, CancellationToken.None)).Single().Ok);
            Assert.True(File.Exists(path + ".zfoff") && !File.Exists(path));
            Assert.True(Find("Acme.addin.zfoff").IsDisabled);

            // Enable is given the object scanned before disabling, whose ManifestPath still names
            // Acme.addin. It must still find the renamed file and rename it back.
            Assert.True((await manager.EnableAsync(new[] { addin }, null, CancellationToken.None)).Single().Ok);
            Assert.True(File.Exists(path) && !File.Exists(path + ".zfoff"));
        }

        [Fact]
        public async Task ManifestOrFolderSharedWithAnEarlierEntryIsNotAFailure()
        {
            var root = TestEnvironment.CommonData("Autodesk", "ApplicationPlugins", "Shared.bundle");
            Manifest(Path.Combine(root, "Contents"), "Shared.addin", "Shared.dll", "Shared");
            // The manifest sits in Contents with no year folder, and the range R2024 to R2025
            // covers two years. The scan therefore gives two bundle entries for one file, as the
            // count of 2 below confirms.
            File.WriteAllText(Path.Combine(root, "PackageContents.xml"),
                "<ApplicationPackage><Components><RuntimeRequirements Platform=\"Revit\" SeriesMin=\"R2024\" SeriesMax=\"R2025\" />" +
                "<ComponentEntry ModuleName=\"./Contents/Shared.addin\" /></Components></ApplicationPackage>");
            var folder = AssemblyFolder(Path.Combine(MachineAddins("2024"), "Acme"));
            var first = Manifest(MachineAddins("2024"), "Acme.addin", "Acme/Tool.dll");
            var second = Manifest(MachineAddins("2024"), "AcmeExtra.addin", "Acme/Extra.dll", "Acme Extra");
            var manager = new AddinManagerService();
            var scan = new AddinScannerService().Scan(false);

            var disabled = await manager.DisableAsync(scan.Where(a => a.Source == AddinSourceKind.Bundle), null, CancellationToken.None);
            // Acme.addin and AcmeExtra.addin both point into the Acme folder. Whichever is removed
            // second finds the folder already gone.
            var removed = await manager.UninstallAsync(scan.Where(a => a.Source != AddinSourceKind.Bundle), false, null, CancellationToken.None);

            // A manifest already renamed or a folder already deleted by an earlier entry must not
            // be reported as a failure.
            Assert.All(disabled.Concat(removed), r => Assert.True(r.Ok, r.MessageEn));
            Assert.Equal(2, disabled.Count);
            Assert.True(File.Exists(Path.Combine(root, "Contents", "Shared.addin.zfoff")));
            Assert.False(Directory.Exists(folder) || File.Exists(first) || File.Exists(second));
        }

        [Fact]
        public async Task UninstallBacksUpFirstAndKeepsFoldersOutsideAddins()
        {
            var folder = AssemblyFolder(Path.Combine(MachineAddins("2024"), "Acme"));
            var acmeManifest = Manifest(MachineAddins("2024"), "Acme.addin", "Acme/Tool.dll");
            var external = AssemblyFolder(Path.Combine(_env.Home, "ProgramFiles", "Vendor"));
            // An absolute assembly path outside the Addins folder makes the folder external. It is
            // listed in ExternalAssemblyFolders and may not be deleted.
            var externalManifest = Manifest(MachineAddins("2024"), "Vendor.addin", Path.Combine(external, "Tool.dll"), "Vendor Tool");
            var vendor = Find("Vendor.addin");
            Assert.False(vendor.CanDeleteAssemblyFolder);
            Assert.Equal(external, Assert.Single(vendor.ExternalAssemblyFolders));
            var manager = new AddinManagerService();

            // The second argument is true here, and LastBackupPath then names a zip archive. The
            // assembly folder's files are stored in it under files/folder-01.
            var results = await manager.UninstallAsync(new[] { Find("Acme.addin"), vendor }, true, null, CancellationToken.None);

            Assert.All(results, r => Assert.True(r.Ok, r.MessageEn));
            using (var zip = ZipFile.OpenRead(manager.LastBackupPath))
                Assert.Contains(zip.Entries, e => e.FullName.EndsWith("/files/folder-01/Tool.dll"));
            Assert.False(Directory.Exists(folder) || File.Exists(acmeManifest) || File.Exists(externalManifest));
            // Only the Vendor registration goes. The external Tool.dll stays, and the message
            // begins "Registration removed".
            Assert.True(File.Exists(Path.Combine(external, "Tool.dll")));
            Assert.StartsWith("Registration removed", results[1].MessageEn);
        }

        [Fact]
        public async Task UninstallThatMeetsAFolderNowALinkRemovesNothing()
        {
            var first = AssemblyFolder(Path.Combine(MachineAddins("2024"), "Acme"));
            var second = AssemblyFolder(Path.Combine(MachineAddins("2024"), "AcmeExtra"));
            var manifest = Path.Combine(MachineAddins("2024"), "Acme.addin");
            File.WriteAllText(manifest, "<RevitAddIns><AddIn Type=\"Application\"><Name>Acme</Name><Assembly>Acme/Tool.dll</Assembly></AddIn>" +
                "<AddIn Type=\"Command\"><Name>Acme</Name><Assembly>AcmeExtra/Extra.dll</Assembly></AddIn></RevitAddIns>");
            // The add-in is scanned while both folders are plain directories. Only after that is
            // AcmeExtra swapped for a symbolic link made with ln, which must be on the PATH.
            var addin = Find("Acme.addin");
            Assert.Equal(new[] { first, second }, addin.AssemblyFolders);
            Directory.Delete(second, true);
            Process.Start("ln", "-s \"" + AssemblyFolder(Path.Combine(_env.Home, "Elsewhere")) + "\" \"" + second + "\"").WaitForExit();

            var result = (await new AddinManagerService().UninstallAsync(new[] { addin }, false, null, CancellationToken.None)).Single();

            // Meeting the link fails the whole add-in. The first folder and the manifest both
            // remain, so nothing is deleted before the check.
            Assert.False(result.Ok);
            Assert.True(Directory.Exists(first) && File.Exists(manifest));
        }

        [Fact]
        public void LanguageSwitchNotifiesThePathTooltip()
        {
            Manifest(MachineAddins("2024"), "Acme.addin", "Acme/Tool.dll");
            var row = new AddinRowViewModel(Find("Acme.addin"), false);
            var matrix = new AddinMatrixRowViewModel(new[] { row }, new[] { "2024" }, false);
            var notified = new List<string>();
            // The handler is attached after construction, so only the notifications raised by the
            // language switch are recorded.
            matrix.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

            row.ApplyLanguage(true);
            matrix.ApplyLanguage(true);

            Assert.Contains(nameof(matrix.PathTooltip), notified);
        }

        [Fact]
        public async Task BundleIsRemovedWholeAndGarvoroIsRefused()
        {
            var bundle = Bundle();
            var garvoro = Manifest(MachineAddins("2024"), "GarvoRoRevitAddin.addin", "GarvoRoRevitAddin/GarvoRoRevitAddin.dll", "GARVORO");

            // Results come back in input order: index 0 is the bundle add-in and index 1 the
            // GARVORO one.
            var results = await new AddinManagerService().UninstallAsync(
                new[] { Find("Widget.addin"), Find("GarvoRoRevitAddin.addin") }, false, null, CancellationToken.None);

            // Removing the bundle add-in deletes the whole Widget.bundle folder. The GARVORO
            // add-in is refused, and its manifest stays in place.
            Assert.True(results[0].Ok);
            Assert.False(Directory.Exists(bundle));
            Assert.False(results[1].Ok);
            Assert.True(File.Exists(garvoro));
        }
    }
}
