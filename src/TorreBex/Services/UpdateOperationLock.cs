using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TorreBex.Services
{
    /// <summary>
    /// Cross-process lock for operations that replace files in the shared Garvoro
    /// RevitAddin folder. Only one instance may update or clean that folder.
    /// </summary>
    internal sealed class UpdateOperationLock : IDisposable
    {
        private readonly FileStream _stream;

        private UpdateOperationLock(FileStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Returns null while another process holds the lock, or when the folder or file cannot be
        /// opened. Callers retry or give up. The lock lasts until Dispose or process exit, and the
        /// file is left in place.
        /// </summary>
        public static UpdateOperationLock TryAcquire()
        {
            try
            {
                string commonData = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                string directory = Path.Combine(commonData, "GarvoRo", "RevitAddin");
                EnsureSharedDirectory(directory);
                string lockPath = Path.Combine(directory, "update.lock");
                // FileShare.None makes any second open fail with IOException while this handle
                // stays open.
                var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return new UpdateOperationLock(stream);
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
        /// Exceptions other than UnauthorizedAccessException, such as IOException, reach TryAcquire
        /// and yield null.
        /// </summary>
        private static void EnsureSharedDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
            try
            {
                var info = new DirectoryInfo(directory);
                DirectorySecurity security = info.GetAccessControl();
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // An elevated installer or a standard Revit process may create the
                // directory first. Remove the inheritable Users modify rule so
                // machine-wide writes remain limited to elevated processes.
                security.RemoveAccessRuleSpecific(new FileSystemAccessRule(
                    users,
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                info.SetAccessControl(security);
            }
            catch (UnauthorizedAccessException)
            {
                // Acquiring the lock must not fail if the ACL cannot be changed.
            }
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }
}
