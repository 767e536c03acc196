/*
 * Serializes payload installation across processes by keeping an exclusive handle open on a lock
 * file in a folder under the common application data directory. TryAcquire creates that folder,
 * tries to remove one specific Modify grant for the built-in Users group, and then opens the file.
 * It returns null when another holder has the file open or access is denied. The lock lasts until
 * Dispose closes the handle.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TorreBex.Services
{
    /// <summary>
    ///     Process-lifetime lock for the GarvoRo-owned payload tree. The lock
    ///     lives under CommonApplicationData.
    /// </summary>
    internal sealed class PayloadInstallLock : IDisposable
    {
        readonly FileStream _stream;

        PayloadInstallLock(FileStream stream)
        {
            _stream = stream;
        }

        public static PayloadInstallLock TryAcquire()
        {
            try
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    "GarvoRo",
                    "RevitAddin");
                EnsureSharedDirectory(directory);

                string path = Path.Combine(directory, "payload-install.lock");
                // FileShare.None makes any other open of this file fail with IOException while the
                // stream is alive, whether from this process or another; TryAcquire turns that
                // failure into null.
                FileStream stream = new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return new PayloadInstallLock(stream);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// RemoveAccessRuleSpecific removes only a rule that matches every value given here, so
        /// other grants to Users stay in place. A lack of rights or of platform support for ACLs is
        /// ignored, but other exceptions propagate to the caller.
        /// </summary>
        static void EnsureSharedDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            try
            {
                DirectoryInfo info = new DirectoryInfo(directory);
                DirectorySecurity security = info.GetAccessControl();
                security.RemoveAccessRuleSpecific(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                info.SetAccessControl(security);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is PlatformNotSupportedException)
            {
                // Existing administrator-owned ACLs remain acceptable; the
                // lock itself is still the safety boundary.
            }
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }
}
