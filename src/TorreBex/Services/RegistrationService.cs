/*
 * Reads and writes the installed add-in version as a string value under the 64-bit view of
 * HKEY_LOCAL_MACHINE.
 */
using Microsoft.Win32;

namespace TorreBex.Services
{
    /// <summary>
    /// Phiên bản add-in đã cài, lưu tại HKLM\SOFTWARE\GARVORO\RevitAddin
    /// (khóa mà UninstallerService xóa khi gỡ cài đặt).
    /// </summary>
    public class RegistrationService
    {
        private const string RegistryPath = @"SOFTWARE\GARVORO\RevitAddin";
        private const string VersionValueName = "Version";

        public string GetInstalledVersion()
        {
            try
            {
                // Registry64 selects the same key whether the process runs as 32-bit or 64-bit.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = root.OpenSubKey(RegistryPath, writable: false))
                {
                    // A missing key, a non-string value or a blank value all become null; other
                    // values are trimmed.
                    var value = key?.GetValue(VersionValueName) as string;
                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
            }
            catch
            {
                // Any failure reads as "not installed" to callers.
                return null;
            }
        }

        /// <summary>
        /// Creates the key if it is missing. Errors such as lacking rights to write HKLM are not
        /// caught here.
        /// </summary>
        public void SetInstalledVersion(string version)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = root.CreateSubKey(RegistryPath, writable: true))
                key.SetValue(VersionValueName, version, RegistryValueKind.String);
        }
    }
}
