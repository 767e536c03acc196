/*
 * Deletes a directory tree and stops with an IOException if any entry resolves outside the
 * starting folder. Delete canonicalises the root once, then DeleteNode walks depth-first, removing
 * files and then each emptied folder. TryDelete runs the same walk and turns any exception into
 * false, leaving whatever was already removed.
 */
using System;
using System.IO;

namespace TorreBex.Services
{
    internal static class SafeDirectoryDelete
    {
        internal static bool TryDelete(string path)
        {
            try
            {
                Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static void Delete(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            // Trailing separators are trimmed and one is added back, so the prefix test against
            // C:\data\x\ accepts C:\data\x\a but rejects the sibling C:\data\xy.
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var info = new DirectoryInfo(full);
            DeleteNode(info, full + Path.DirectorySeparatorChar, isRoot: true);
        }

        private static void DeleteNode(DirectoryInfo directory, string canonicalRoot, bool isRoot)
        {
            directory.Refresh();
            var canonical = Path.GetFullPath(directory.FullName);
            // The root itself has no trailing separator, so it is exempt from the prefix test.
            if (!isRoot && !canonical.StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("A directory escaped the owned deletion root.");
            }

            // A linked folder (reparse point) is removed as a link without being entered, so its
            // target's contents stay untouched.
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                directory.Delete();
                return;
            }

            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                entry.Refresh();
                var entryCanonical = Path.GetFullPath(entry.FullName);
                if (!entryCanonical.StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("A file escaped the owned deletion root.");
                }

                if (entry is DirectoryInfo child)
                {
                    DeleteNode(child, canonicalRoot, isRoot: false);
                    continue;
                }

                // A read-only file would fail to delete, so the flag is cleared first.
                if ((entry.Attributes & FileAttributes.ReadOnly) != 0)
                {
                    entry.Attributes &= ~FileAttributes.ReadOnly;
                }

                entry.Delete();
            }

            directory.Delete();
        }
    }
}
