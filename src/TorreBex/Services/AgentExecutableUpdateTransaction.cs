using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TorreBex.Services;

/// <summary>
/// Transactional replacement of the installed update agent executable.
/// Callers must supply the exact SHA-256 the new image is expected to have.
/// </summary>
internal static class AgentExecutableUpdateTransaction
{
    /// <summary>
    /// Transaction aids are named by appending these suffixes to the live path, so for a live path
    /// X the staging copy is X plus StagingSuffix, the backup is X.old and the journal is X plus
    /// JournalSuffix; all of them sit beside the live file and fall under the same directory
    /// checks.
    /// </summary>
    private const string StagingSuffix = ".garvoro-staging";
    private const string BackupSuffix = ".old";
    private const string JournalSuffix = ".garvoro-update-journal";
    private const string JournalTempSuffix = ".tmp";
    private const string RecoveryDisplacedSuffix = ".garvoro-recovery-displaced";
    /// <summary>
    /// First journal line; ReadJournalOrThrow rejects a file whose first line is not exactly this
    /// header.
    /// </summary>
    private const string JournalHeader = "GARVORO_AGENT_UPDATE_V1";
    /// <summary>
    /// Upper bound enforced on both write and read. A full journal is 162 bytes (24 for the header
    /// line and 69 for each hash line including its newline), and 99 bytes when the old line holds
    /// the single dash of a first install.
    /// </summary>
    private const int MaximumJournalBytes = 512;
    /// <summary>
    /// Generic access bits have no named FileSystemRights member, so they are cast from their
    /// numeric values to be included in DangerousWriteRights.
    /// </summary>
    private const FileSystemRights GenericWriteRight = (FileSystemRights)0x40000000;
    private const FileSystemRights GenericAllRight = (FileSystemRights)0x10000000;
    /// <summary>
    /// Any allow ACE whose rights intersect this mask counts as write-capable; it covers data
    /// writes, creation, attribute changes, deletion, and the permission and ownership changes that
    /// would let a holder grant itself the rest.
    /// </summary>
    private static readonly FileSystemRights DangerousWriteRights =
        FileSystemRights.WriteData |
        FileSystemRights.AppendData |
        FileSystemRights.CreateDirectories |
        FileSystemRights.CreateFiles |
        FileSystemRights.WriteAttributes |
        FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.Delete |
        FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership |
        FileSystemRights.Write |
        GenericWriteRight |
        GenericAllRight;

    /// <summary>
    /// Principals accepted as owners and as holders of write-capable ACEs; comparison is by SID
    /// string, case-insensitive, and the third entry is used as written.
    /// </summary>
    private static readonly HashSet<string> PrivilegedWriterSids =
        new(StringComparer.OrdinalIgnoreCase)
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value,
            "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"
        };

    /// <summary>
    /// In-memory form of the journal; PreviousSha256 holds either a normalized hash or the literal
    /// dash that marks a first install with no previous image.
    /// </summary>
    private sealed class AgentUpdateJournal
    {
        public string ExpectedNewSha256 { get; set; }
        public string PreviousSha256 { get; set; }
    }

    /// <summary>
    /// Returns false only when the hash differs or the live file is absent; a present file is
    /// hashed and Authenticode-checked, so a bad signature, unacceptable ACL or invalid size throws
    /// instead of returning false.
    /// </summary>
    internal static bool IsExpectedExecutableOrThrow(
        string livePath,
        string expectedSha256)
    {
        ValidateProductionLivePath(livePath);
        if (!File.Exists(livePath))
        {
            return false;
        }

        return MatchesExpectedHashOrThrow(livePath, expectedSha256, true);
    }

    /// <summary>
    /// Production replacement: forces the directory checks on and runs the full commit and cleanup,
    /// never stopping after the atomic replace.
    /// </summary>
    internal static void ReplaceOrThrow(
        string downloadedPath,
        string livePath,
        string expectedSha256)
    {
        ReplaceCoreOrThrow(
            downloadedPath,
            livePath,
            expectedSha256,
            true,
            false);
    }

    /// <summary>
    /// Reports when a completed replacement left its backup behind, using the journal's last write
    /// time as the moment the superseded image was recorded.
    /// </summary>
    internal static DateTime? GetSupersededImageTimestampUtc(string livePath) =>
        GetSupersededImageTimestampUtcCore(livePath, true);

    private static DateTime? GetSupersededImageTimestampUtcCore(
        string livePath,
        bool enforceTrustedDirectory)
    {
        try
        {
            ValidateLivePath(livePath, enforceTrustedDirectory);
            var backupPath = GetBackupPath(livePath);
            var journalPath = GetJournalPath(livePath);
            // Both the backup and the journal must exist; without either there is no superseded
            // image to report.
            if (!File.Exists(backupPath) || !File.Exists(journalPath))
            {
                return null;
            }

            var journal = ReadJournalOrThrow(journalPath);
            // The live file must match the journal's new hash; otherwise the transaction is
            // incomplete or was rolled back, and no timestamp is reported.
            if (!TryVerifyExactExecutable(
                    livePath,
                    journal.ExpectedNewSha256,
                    enforceTrustedDirectory))
            {
                return null;
            }

            // The journal is written just before the commit, so its timestamp comes from shortly
            // before the live file was replaced.
            return File.GetLastWriteTimeUtc(journalPath);
        }
        catch
        {
            // Best-effort: inconclusive states are reported as having no
            // superseded image.
            return null;
        }
    }

    /// <summary>
    /// Production recovery with the fixed-path and ACL checks forced on.
    /// </summary>
    internal static void RecoverOrThrow(string livePath)
    {
        RecoverCoreOrThrow(livePath, true);
    }

    /// <summary>
    /// Shared commit path; enforceTrustedDirectory switches all ACL and fixed-path checks, and
    /// stopAfterAtomicReplace ends right after File.Replace so the journal and backup stay for
    /// recovery.
    /// </summary>
    private static void ReplaceCoreOrThrow(
        string downloadedPath,
        string livePath,
        string expectedSha256,
        bool enforceTrustedDirectory,
        bool stopAfterAtomicReplace)
    {
        // The expected hash is validated before any file is touched, so a malformed argument never
        // starts a transaction.
        ValidateSha256OrThrow(expectedSha256, "The installer update hash is invalid.");
        ValidateLivePath(livePath, enforceTrustedDirectory);
        // Finishing or rolling back any earlier interrupted transaction first means the staging,
        // backup and journal names are resolved before this transaction claims them.
        RecoverCoreOrThrow(livePath, enforceTrustedDirectory);

        if (!File.Exists(livePath))
        {
            throw new InvalidDataException(
                "The installed update agent disappeared before replacement.");
        }

        // The current image must pass hash, ACL and Authenticode checks; its hash becomes the
        // journal's rollback hash and is checked against the backup after the commit.
        var previousHash = VerifySignedExecutableAndGetHashOrThrow(
            livePath,
            enforceTrustedDirectory);
        var stagingPath = GetStagingPath(livePath);
        var backupPath = GetBackupPath(livePath);
        var journalPath = GetJournalPath(livePath);

        try
        {
            // Copies in one stream pass that hashes the bytes as they are written, so a download
            // that changes during the copy fails the comparison with expectedSha256 and staging is
            // removed.
            CopyExactBytesToTrustedStagingOrThrow(
                downloadedPath,
                stagingPath,
                expectedSha256,
                enforceTrustedDirectory);
            // Staging is then reopened to confirm it is a regular file with acceptable ACLs,
            // carries a valid Authenticode signature, and still hashes to the expected value.
            VerifyExactExecutableOrThrow(stagingPath, expectedSha256,
                enforceTrustedDirectory);

            // The journal must be durable before the live file changes: if the process stops after
            // File.Replace, recovery uses it to recognise the new image or to restore the backup
            // by its recorded hash.
            WriteJournalDurablyOrThrow(
                journalPath,
                new AgentUpdateJournal
                {
                    ExpectedNewSha256 = NormalizeSha256(expectedSha256),
                    PreviousSha256 = NormalizeSha256(previousHash)
                },
                enforceTrustedDirectory);

            // Re-check the staged bytes once the journal is durable so the
            // commit is bound to the exact bytes the caller intended to install.
            VerifyExactHashOrThrow(stagingPath, expectedSha256,
                enforceTrustedDirectory);

            // File.Replace needs both files present, and the backup name must be free so the
            // previous image is not written over a leftover file.
            EnsureRegularFileOrThrow(livePath);
            EnsureRegularFileOrThrow(stagingPath);
            EnsurePathDoesNotExistOrThrow(backupPath);
            // Atomically moves staging into the live name and renames the old live image to the
            // backup name; the last argument ignores metadata merge errors.
            File.Replace(stagingPath, livePath, backupPath, true);

            if (stopAfterAtomicReplace)
            {
                // Deterministic self-test boundary: the transaction has
                // changed live state but intentionally leaves the durable
                // journal and rollback copy in place.
                return;
            }

            // Both sides of the swap are re-verified: the live file must be the new image and the
            // backup the exact previous image before anything is deleted.
            VerifyExactExecutableOrThrow(livePath, expectedSha256,
                enforceTrustedDirectory);
            VerifyExactExecutableOrThrow(backupPath, previousHash,
                enforceTrustedDirectory);

            // The journal is removed only after the backup is gone; if the backup cannot be
            // deleted the journal stays, so a later recovery still knows which hash the backup
            // must have.
            if (TryDeleteInternalFileForCleanup(backupPath,
                    enforceTrustedDirectory))
            {
                TryDeleteInternalFileForCleanup(journalPath,
                    enforceTrustedDirectory);
            }
        }
        catch (Exception original)
        {
            // Any failure, including one after the commit, hands control to recovery, which uses
            // the journal, if written, to restore or confirm the live image.
            try
            {
                RecoverCoreOrThrow(livePath, enforceTrustedDirectory);
            }
            catch (Exception rollback)
            {
                // When recovery also fails, both exceptions are reported together because the live
                // file's state is then uncertain.
                throw new AggregateException(
                    "The update-agent replacement failed and recovery was incomplete.",
                    original,
                    rollback);
            }
            // Recovery succeeded, so the original exception is rethrown with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Resolves an interrupted transaction from the files on disk. Without a journal it falls back
    /// to RecoverLegacyOrPreJournalArtifacts; with one it checks, in order, whether the live file
    /// is the new image, whether it is the previous image, whether this was a first install, and
    /// finally whether the backup can be restored. The journal is deleted last, and in the cleanup
    /// branches only when every other deletion succeeded.
    /// </summary>
    private static void RecoverCoreOrThrow(
        string livePath,
        bool enforceTrustedDirectory)
    {
        ValidateLivePath(livePath, enforceTrustedDirectory);
        var stagingPath = GetStagingPath(livePath);
        var backupPath = GetBackupPath(livePath);
        var journalPath = GetJournalPath(livePath);
        var journalTempPath = journalPath + JournalTempSuffix;
        var displacedPath = livePath + RecoveryDisplacedSuffix;

        // Every aid path that exists must be a regular file (not a directory or reparse point)
        // and, in production, pass the owner and ACL checks before recovery reads or deletes it.
        EnsureInternalPathSafeIfPresent(stagingPath, enforceTrustedDirectory);
        EnsureInternalPathSafeIfPresent(backupPath, enforceTrustedDirectory);
        EnsureInternalPathSafeIfPresent(journalPath, enforceTrustedDirectory);
        EnsureInternalPathSafeIfPresent(journalTempPath, enforceTrustedDirectory);
        EnsureInternalPathSafeIfPresent(displacedPath, enforceTrustedDirectory);

        // A .tmp journal is never authoritative.
        DeleteInternalFileStrict(
            journalTempPath,
            enforceTrustedDirectory);

        // With no journal the transaction never reached its durable point, or aids remain from a
        // layout without a journal; when none of the aids exist there is nothing to recover.
        if (!File.Exists(journalPath))
        {
            if (!File.Exists(stagingPath)
                && !File.Exists(backupPath)
                && !File.Exists(displacedPath))
            {
                return;
            }

            RecoverLegacyOrPreJournalArtifacts(
                livePath,
                stagingPath,
                backupPath,
                displacedPath,
                enforceTrustedDirectory);
            return;
        }

        var journal = ReadJournalOrThrow(journalPath);
        // A first install records a dash in place of the previous hash, which fails IsSha256.
        var firstInstall = !IsSha256(journal.PreviousSha256);

        // A successful commit may stop after the live file has already been
        // replaced but before the caller can remove transaction aids. The
        // complete new hash has precedence so rollback copies are not resurrected.
        if (TryVerifyExactExecutable(
                livePath,
                journal.ExpectedNewSha256,
                enforceTrustedDirectory))
        {
            // Cleanup results are combined so the journal survives whenever any aid is left
            // behind, keeping a later run able to classify it.
            var completedCleanupSucceeded = true;
            if (File.Exists(backupPath))
            {
                // A rollback copy exists only for a replacement. Verify its
                // exact recorded hash before removing it.
                if (firstInstall)
                {
                    // A first install has nothing to back up, so a backup next to it cannot be
                    // tied to the journal and recovery stops.
                    throw new InvalidDataException(
                        "A first-install journal unexpectedly has a rollback executable.");
                }
                // The backup is deleted only after it proves to be the exact previous image; a
                // backup with another hash throws and is left in place.
                VerifyExactExecutableOrThrow(backupPath,
                    journal.PreviousSha256, enforceTrustedDirectory);
                completedCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                    backupPath,
                    enforceTrustedDirectory);
            }
            // A leftover staging file is removed only if it holds the exact new image.
            if (File.Exists(stagingPath))
            {
                VerifyExactExecutableOrThrow(stagingPath,
                    journal.ExpectedNewSha256, enforceTrustedDirectory);
                completedCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                    stagingPath,
                    enforceTrustedDirectory);
            }
            // The displaced file exists only after a rollback through File.Replace; a missing one
            // counts as a successful delete.
            completedCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                displacedPath,
                enforceTrustedDirectory);
            if (completedCleanupSucceeded)
            {
                TryDeleteInternalFileForCleanup(journalPath,
                    enforceTrustedDirectory);
            }
            return;
        }

        // An atomic rollback likewise may stop after restoring the old file
        // but before removing update-only staging or recovery journals.
        if (!firstInstall
            && TryVerifyExactExecutable(
                livePath,
                journal.PreviousSha256,
                enforceTrustedDirectory))
        {
            // The live file already holds the previous image here, so the backup is deleted
            // without a hash check while staging must still match the new hash.
            var completedRollbackCleanupSucceeded = true;
            if (File.Exists(backupPath))
            {
                completedRollbackCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                    backupPath,
                    enforceTrustedDirectory);
            }
            if (File.Exists(stagingPath))
            {
                VerifyExactExecutableOrThrow(stagingPath,
                    journal.ExpectedNewSha256, enforceTrustedDirectory);
                completedRollbackCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                    stagingPath,
                    enforceTrustedDirectory);
            }
            completedRollbackCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                displacedPath,
                enforceTrustedDirectory);
            if (completedRollbackCleanupSucceeded)
            {
                TryDeleteInternalFileForCleanup(journalPath,
                    enforceTrustedDirectory);
            }
            return;
        }

        // Neither hash matches the live file. A first install has no backup to fall back on, so it
        // can only be cleaned up when no live file was committed.
        if (firstInstall)
        {
            if (!File.Exists(livePath))
            {
                // The interrupted first installation never committed a live
                // file, so only the verified staging image and transaction
                // aids are removed. Never delete an unrecognised live target.
                DeleteVerifiedStagingIfPresent(stagingPath,
                    journal.ExpectedNewSha256, enforceTrustedDirectory);
                DeleteInternalFileStrict(displacedPath, enforceTrustedDirectory);
                DeleteInternalFileStrict(journalPath, enforceTrustedDirectory);
                return;
            }

            // On a first install, a live file that matches neither hash is left untouched and
            // reported.
            throw new InvalidDataException(
                "The interrupted first installation left an unrecognised agent executable.");
        }

        // From here a previous image exists; rollback needs a backup that passes the full
        // signature and exact-hash check.
        if (!TryVerifyExactExecutable(
                backupPath,
                journal.PreviousSha256,
                enforceTrustedDirectory))
        {
            // Without a usable backup, a present live file that matches neither journal hash
            // cannot be resolved and stops recovery.
            if (File.Exists(livePath))
            {
                throw new InvalidDataException(
                    "Neither the installed agent nor its rollback copy matches the durable update journal.");
            }

            // With no live file and no verifiable backup there is nothing to restore; the aids are
            // removed, and the journal is kept if any deletion fails.
            var inconclusiveCleanupSucceeded = TryDeleteInternalFileForCleanup(
                backupPath,
                enforceTrustedDirectory);
            if (File.Exists(stagingPath))
            {
                inconclusiveCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                    stagingPath,
                    enforceTrustedDirectory);
            }
            inconclusiveCleanupSucceeded &= TryDeleteInternalFileForCleanup(
                displacedPath,
                enforceTrustedDirectory);
            if (inconclusiveCleanupSucceeded)
            {
                TryDeleteInternalFileForCleanup(journalPath,
                    enforceTrustedDirectory);
            }
            return;
        }

        // The backup has been verified as the previous image, so it is swapped back into place;
        // then staging, the displaced file and finally the journal are removed, each deletion
        // throwing on failure.
        RestoreBackupAtomicallyOrThrow(
            livePath,
            backupPath,
            displacedPath,
            journal.PreviousSha256,
            enforceTrustedDirectory);
        DeleteVerifiedStagingIfPresent(stagingPath,
            journal.ExpectedNewSha256, enforceTrustedDirectory);
        DeleteInternalFileStrict(displacedPath, enforceTrustedDirectory);
        DeleteInternalFileStrict(journalPath, enforceTrustedDirectory);
    }

    /// <summary>
    /// Handles aids without a journal. If a live file exists it must pass the signature check and
    /// the backup is discarded; if only the backup exists it is signature-checked and moved back to
    /// the live name. No exact hash is available here, so only the Authenticode and file checks
    /// apply; staging and displaced files are then removed.
    /// </summary>
    private static void RecoverLegacyOrPreJournalArtifacts(
        string livePath,
        string stagingPath,
        string backupPath,
        string displacedPath,
        bool enforceTrustedDirectory)
    {
        if (File.Exists(livePath))
        {
            VerifySignedExecutableAndGetHashOrThrow(livePath,
                enforceTrustedDirectory);
            DeleteInternalFileStrict(backupPath, enforceTrustedDirectory);
        }
        else if (File.Exists(backupPath))
        {
            VerifySignedExecutableAndGetHashOrThrow(backupPath,
                enforceTrustedDirectory);
            // Checking again after the move confirms the file now at the live name, not just its
            // former backup name.
            File.Move(backupPath, livePath);
            VerifySignedExecutableAndGetHashOrThrow(livePath,
                enforceTrustedDirectory);
        }

        DeleteInternalFileStrict(stagingPath, enforceTrustedDirectory);
        DeleteInternalFileStrict(displacedPath, enforceTrustedDirectory);
    }

    /// <summary>
    /// Precondition: the backup has already been verified against previousSha256. The displaced
    /// name is cleared first so File.Replace can move the current live file there in the same
    /// atomic swap; without a live file a plain move is used.
    /// </summary>
    private static void RestoreBackupAtomicallyOrThrow(
        string livePath,
        string backupPath,
        string displacedPath,
        string previousSha256,
        bool enforceTrustedDirectory)
    {
        DeleteInternalFileStrict(displacedPath, enforceTrustedDirectory);

        if (File.Exists(livePath))
        {
            EnsureRegularFileOrThrow(livePath);
            File.Replace(backupPath, livePath, displacedPath, true);
        }
        else
        {
            File.Move(backupPath, livePath);
        }

        // The restored file is checked against the journal's previous hash, so a change between
        // verification and swap is caught.
        VerifyExactExecutableOrThrow(livePath, previousSha256,
            enforceTrustedDirectory);
    }

    /// <summary>
    /// Copies the source into a freshly created staging file in 128 KiB chunks, hashing each chunk
    /// as it is written, and returns the uppercase hex digest. A null or empty expectedSha256 skips
    /// the comparison, which lets the install path learn the hash from the copy. Any failure
    /// deletes staging on a best-effort basis before rethrowing.
    /// </summary>
    private static string CopyExactBytesToTrustedStagingOrThrow(
        string downloadedPath,
        string stagingPath,
        string? expectedSha256,
        bool enforceTrustedDirectory)
    {
        if (string.IsNullOrWhiteSpace(downloadedPath))
        {
            throw new ArgumentException(
                "A downloaded installer path is required.",
                nameof(downloadedPath));
        }

        EnsureRegularFileOrThrow(downloadedPath);
        // Any old staging file is removed first because the staging stream is opened with
        // CreateNew, which fails if the name exists.
        DeleteInternalFileStrict(stagingPath, enforceTrustedDirectory);

        try
        {
            byte[] digest;
            using (var sha = SHA256.Create())
            using (var source = new FileStream(
                downloadedPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                128 * 1024,
                FileOptions.SequentialScan))
            using (var staging = new FileStream(
                stagingPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                FileOptions.WriteThrough | FileOptions.SequentialScan))
            {
                var buffer = new byte[128 * 1024];
                long total = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    // The 64 MiB cap (67,108,864 bytes) is checked before the chunk is written, so
                    // an oversized source fails as soon as the running total passes it rather than
                    // after a full copy.
                    if (total > 64L * 1024L * 1024L)
                    {
                        throw new InvalidDataException(
                            "The staged update agent exceeds the installer size limit.");
                    }

                    // Hashing the same buffer that is written means the digest describes the
                    // staged bytes, even if the source changes after being read.
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    staging.Write(buffer, 0, read);
                }

                // Zero bytes read means an empty source; it is rejected before the hash is
                // finalised.
                if (total == 0)
                {
                    throw new InvalidDataException(
                        "The staged update agent is empty.");
                }

                // TransformFinalBlock with an empty block completes the hash over the bytes
                // already fed by TransformBlock.
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                digest = sha.Hash ?? Array.Empty<byte>();
                // Flush(true) flushes to disk before the stream closes, so the staged image is
                // durable before the journal refers to it.
                staging.Flush(true);
            }

            // Example: digest bytes AB 01 ... become AB-01-... from BitConverter and then AB01...
            // once the dashes are removed; the expected value is uppercased the same way, so a
            // lowercase expected hash still matches under ordinal comparison.
            var actual = ToSha256String(digest);
            if (!string.IsNullOrEmpty(expectedSha256)
                && !string.Equals(
                    actual,
                    NormalizeSha256(expectedSha256),
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The downloaded installer changed before it reached trusted staging.");
            }

            // Once the handle closes, staging's file type and ACL are checked, since it was
            // created with whatever permissions the directory passes down.
            EnsureInternalPathSafeIfPresent(stagingPath,
                enforceTrustedDirectory);
            return actual;
        }
        catch
        {
            TryDeleteInternalFile(stagingPath, enforceTrustedDirectory);
            throw;
        }
    }

    /// <summary>
    /// Deletes staging only when it is the exact journal image; a staging file with another hash
    /// throws and stays.
    /// </summary>
    private static void DeleteVerifiedStagingIfPresent(
        string stagingPath,
        string expectedSha256,
        bool enforceTrustedDirectory)
    {
        if (!File.Exists(stagingPath))
        {
            return;
        }

        VerifyExactExecutableOrThrow(stagingPath, expectedSha256,
            enforceTrustedDirectory);
        DeleteInternalFileStrict(stagingPath, enforceTrustedDirectory);
    }

    /// <summary>
    /// Boolean wrapper: a missing file or any verification exception, whether hash, signature, ACL
    /// or I/O, returns false.
    /// </summary>
    private static bool TryVerifyExactExecutable(
        string path,
        string expectedSha256,
        bool enforceTrustedDirectory)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            VerifyExactExecutableOrThrow(path, expectedSha256,
                enforceTrustedDirectory);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Full check in order: valid expected hash, regular file, ACL in production, size,
    /// Authenticode, then exact hash equality.
    /// </summary>
    private static void VerifyExactExecutableOrThrow(
        string path,
        string expectedSha256,
        bool enforceTrustedDirectory)
    {
        ValidateSha256OrThrow(expectedSha256,
            "The expected executable hash is invalid.");
        var actual = VerifySignedExecutableAndGetHashOrThrow(path,
            enforceTrustedDirectory);
        if (!string.Equals(
                actual,
                NormalizeSha256(expectedSha256),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The update-agent executable does not match its expected SHA-256.");
        }
    }

    /// <summary>
    /// Re-hashes a file with the file-type, ACL and size checks but without the Authenticode call;
    /// the commit paths use it after the journal write to confirm staging still has the intended
    /// bytes.
    /// </summary>
    private static void VerifyExactHashOrThrow(
        string path,
        string expectedSha256,
        bool enforceTrustedDirectory)
    {
        ValidateSha256OrThrow(expectedSha256,
            "The expected executable hash is invalid.");
        EnsureRegularFileOrThrow(path);
        if (enforceTrustedDirectory)
        {
            EnsureFileAclIsTrustedOrThrow(path);
        }

        string actual;
        using (var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.SequentialScan))
        {
            // The size limit matches the 64 MiB staging cap, and a zero-length file is rejected as
            // well.
            if (stream.Length <= 0 || stream.Length > 64L * 1024L * 1024L)
            {
                throw new InvalidDataException(
                    "The update-agent executable has an invalid size.");
            }
            using var sha = SHA256.Create();
            actual = ToSha256String(sha.ComputeHash(stream));
        }

        if (!string.Equals(
                actual,
                NormalizeSha256(expectedSha256),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The installed update agent does not match its signed release hash.");
        }
    }

    /// <summary>
    /// Signature, ACL and size problems throw, while a valid signed file with a different hash just
    /// returns false.
    /// </summary>
    private static bool MatchesExpectedHashOrThrow(
        string path,
        string expectedSha256,
        bool enforceTrustedDirectory)
    {
        ValidateSha256OrThrow(expectedSha256,
            "The expected executable hash is invalid.");
        var actual = VerifySignedExecutableAndGetHashOrThrow(path,
            enforceTrustedDirectory);
        return string.Equals(
            actual,
            NormalizeSha256(expectedSha256),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared base for the signed-image checks: rejects non-regular files, checks ACLs when
    /// enforced, opens the file sharing only reads so no writer can open it meanwhile, checks the
    /// size, hashes it, and runs the Authenticode check before releasing the handle.
    /// </summary>
    private static string VerifySignedExecutableAndGetHashOrThrow(
        string path,
        bool enforceTrustedDirectory)
    {
        EnsureRegularFileOrThrow(path);
        if (enforceTrustedDirectory)
        {
            EnsureFileAclIsTrustedOrThrow(path);
        }

        using (var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.SequentialScan))
        {
            if (stream.Length <= 0 || stream.Length > 64L * 1024L * 1024L)
            {
                throw new InvalidDataException(
                    "The update-agent executable has an invalid size.");
            }

            string digest;
            using (var sha = SHA256.Create())
            {
                digest = ToSha256String(sha.ComputeHash(stream));
            }

            // Keep the stream open without write sharing while the signature
            // check re-reads the file, so the signature and the hash refer to
            // the same bytes.
            PayloadAuthenticodePolicy.VerifyExecutableOrThrow(path);
            return digest;
        }
    }

    /// <summary>
    /// The aid paths are derived only from livePath; every method that touches an aid rebuilds them
    /// through these helpers, so all agree on the names.
    /// </summary>
    private static string GetStagingPath(string livePath) =>
        livePath + StagingSuffix;

    private static string GetBackupPath(string livePath) =>
        livePath + BackupSuffix;

    private static string GetJournalPath(string livePath) =>
        livePath + JournalSuffix;

    private static void ValidateSha256OrThrow(string value, string message)
    {
        if (!IsSha256(value))
        {
            throw new InvalidDataException(message);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case with no surrounding whitespace; the journal's
    /// dash marker fails, which is how first installs are told apart.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length == 64
            && value.All(character =>
                (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')
                || (character >= 'A' && character <= 'F'));
    }

    /// <summary>
    /// Trimming and uppercasing let stored and computed hashes compare with ordinal equality;
    /// ToSha256String already produces uppercase.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// BitConverter output is uppercase byte pairs separated by dashes; removing the dashes gives
    /// the 64-character form.
    /// </summary>
    private static string ToSha256String(byte[] digest)
    {
        return BitConverter.ToString(digest).Replace("-", string.Empty);
    }

    /// <summary>
    /// Production entry for an install that may or may not have an existing image; the source is
    /// not tied to a caller hash but is accepted on its signature, and its computed hash is
    /// recorded in the journal.
    /// </summary>
    internal static void InstallOrReplaceSignedSourceOrThrow(
        string sourcePath,
        string livePath)
    {
        InstallOrReplaceSignedSourceCoreOrThrow(
            sourcePath,
            livePath,
            true,
            false);
    }

    /// <summary>
    /// Same sequence as ReplaceCoreOrThrow, except that a missing live file is allowed: the journal
    /// then records a dash as the previous hash, and the commit is a plain move instead of
    /// File.Replace.
    /// </summary>
    private static void InstallOrReplaceSignedSourceCoreOrThrow(
        string sourcePath,
        string livePath,
        bool enforceTrustedDirectory,
        bool stopAfterAtomicCommit)
    {
        ValidateLivePath(livePath, enforceTrustedDirectory);
        RecoverCoreOrThrow(livePath, enforceTrustedDirectory);

        // previousHash stays null on a first install; hadPrevious guards each use of it.
        string? previousHash = null;
        var hadPrevious = File.Exists(livePath);
        if (hadPrevious)
        {
            previousHash = VerifySignedExecutableAndGetHashOrThrow(
                livePath,
                enforceTrustedDirectory);
        }

        var stagingPath = GetStagingPath(livePath);
        var backupPath = GetBackupPath(livePath);
        var journalPath = GetJournalPath(livePath);

        try
        {
            // Passing null skips the expected-hash comparison in the copy; the returned digest
            // becomes the expected hash for all later checks.
            var candidateHash = CopyExactBytesToTrustedStagingOrThrow(
                sourcePath,
                stagingPath,
                null,
                enforceTrustedDirectory);
            VerifyExactExecutableOrThrow(stagingPath, candidateHash,
                enforceTrustedDirectory);

            WriteJournalDurablyOrThrow(
                journalPath,
                new AgentUpdateJournal
                {
                    ExpectedNewSha256 = NormalizeSha256(candidateHash),
                    PreviousSha256 = hadPrevious
                        ? NormalizeSha256(previousHash!)
                        : "-"
                },
                enforceTrustedDirectory);

            // Same post-journal re-hash as in ReplaceCoreOrThrow, binding the commit to the bytes
            // the journal names.
            VerifyExactHashOrThrow(stagingPath, candidateHash,
                enforceTrustedDirectory);
            EnsureRegularFileOrThrow(stagingPath);
            // The backup name must be free on both paths; on a first install a leftover backup
            // would make a later recovery throw as an unexpected rollback copy.
            EnsurePathDoesNotExistOrThrow(backupPath);

            if (hadPrevious)
            {
                EnsureRegularFileOrThrow(livePath);
                File.Replace(stagingPath, livePath, backupPath, true);
            }
            else
            {
                // A newly-added executable has no prior bytes to back up. The
                // durable journal still binds the added file to its exact new
                // hash.
                File.Move(stagingPath, livePath);
            }

            // Test boundary as in ReplaceCoreOrThrow: the journal and any backup are left for
            // recovery to resolve.
            if (stopAfterAtomicCommit)
            {
                return;
            }

            VerifyExactExecutableOrThrow(livePath, candidateHash,
                enforceTrustedDirectory);
            if (hadPrevious)
            {
                VerifyExactExecutableOrThrow(backupPath, previousHash!,
                    enforceTrustedDirectory);
            }
            // A running agent still maps the superseded image; its rollback
            // copy and journal then stay until the watchdog restarts it.
            if (TryDeleteInternalFileForCleanup(backupPath,
                    enforceTrustedDirectory))
            {
                // On a first install no backup exists, so the cleanup call reports success and the
                // journal is removed straight away.
                TryDeleteInternalFileForCleanup(journalPath,
                    enforceTrustedDirectory);
            }
        }
        catch (Exception original)
        {
            // A failure before the journal write falls to recovery's no-journal branch, which
            // keeps a signed live file and removes staging; after the journal write, recovery
            // works from the recorded hashes.
            try
            {
                RecoverCoreOrThrow(livePath, enforceTrustedDirectory);
            }
            catch (Exception rollback)
            {
                throw new AggregateException(
                    "The update-agent installation failed and recovery was incomplete.",
                    original,
                    rollback);
            }
            throw;
        }
    }

    /// <summary>
    /// Writes the journal to a .tmp sibling, forces it to disk, and only then moves it into place,
    /// so the journal name only ever holds a complete file; recovery deletes any leftover .tmp
    /// without reading it.
    /// </summary>
    private static void WriteJournalDurablyOrThrow(
        string journalPath,
        AgentUpdateJournal journal,
        bool enforceTrustedDirectory)
    {
        var tempPath = journalPath + JournalTempSuffix;
        DeleteInternalFileStrict(tempPath, enforceTrustedDirectory);

        // Example first-install content: the header line, new= followed by 64 uppercase hex
        // digits, and old=-, each ending in a newline, 99 bytes in all.
        var lines =
            JournalHeader + "\n" +
            "new=" + journal.ExpectedNewSha256 + "\n" +
            "old=" + journal.PreviousSha256 + "\n";
        // No byte-order mark is written, and the encoder throws on invalid characters rather than
        // substituting them.
        var data = new UTF8Encoding(false, true).GetBytes(lines);
        if (data.Length > MaximumJournalBytes)
        {
            throw new InvalidDataException("The update journal is unexpectedly large.");
        }

        using (var stream = new FileStream(
            tempPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough))
        {
            stream.Write(data, 0, data.Length);
            // WriteThrough together with Flush(true) makes the content durable before the rename
            // that publishes it.
            stream.Flush(true);
        }

        // The temp file gets the same file-type and ACL checks as other aids before it takes the
        // journal name.
        EnsureInternalPathSafeIfPresent(tempPath, enforceTrustedDirectory);
        if (File.Exists(journalPath))
        {
            EnsureRegularFileOrThrow(journalPath);
            // An existing journal is swapped atomically with no backup kept; otherwise a plain
            // move publishes the new one.
            File.Replace(tempPath, journalPath, null, true);
        }
        else
        {
            File.Move(tempPath, journalPath);
        }
    }

    /// <summary>
    /// Parses the journal strictly: regular file, 1 to 512 bytes read in full, strict UTF-8,
    /// exactly three newline-terminated lines, valid hashes, and the dash allowed only on the old
    /// line.
    /// </summary>
    private static AgentUpdateJournal ReadJournalOrThrow(string journalPath)
    {
        EnsureRegularFileOrThrow(journalPath);
        byte[] data;
        using (var stream = new FileStream(
            journalPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            4096,
            FileOptions.SequentialScan))
        {
            if (stream.Length <= 0 || stream.Length > MaximumJournalBytes)
            {
                throw new InvalidDataException(
                    "The update-agent recovery journal has an invalid size.");
            }

            data = new byte[(int)stream.Length];
            var offset = 0;
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full and treats an early end as truncation.
            while (offset < data.Length)
            {
                var read = stream.Read(data, offset, data.Length - offset);
                if (read <= 0)
                {
                    throw new InvalidDataException(
                        "The update-agent recovery journal is truncated.");
                }
                offset += read;
            }
        }

        var text = new UTF8Encoding(false, true).GetString(data);
        // CRLF is normalised so CRLF line endings parse the same as LF; the trailing newline
        // yields an empty fourth element, which the check below requires.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Example: header, new line, old line each ending in a newline split into four parts with
        // the last empty; a missing final newline gives three parts and is rejected, as is any
        // extra line.
        if (lines.Length != 4
            || !string.Equals(
                lines[0],
                JournalHeader,
                StringComparison.Ordinal)
            || !lines[1].StartsWith("new=", StringComparison.Ordinal)
            || !lines[2].StartsWith("old=", StringComparison.Ordinal)
            || lines[3].Length != 0)
        {
            throw new InvalidDataException(
                "The update-agent recovery journal is invalid.");
        }

        var journal = new AgentUpdateJournal
        {
            ExpectedNewSha256 = lines[1].Substring(4),
            PreviousSha256 = lines[2].Substring(4)
        };
        ValidateSha256OrThrow(journal.ExpectedNewSha256,
            "The update journal contains an invalid new hash.");
        if (!string.Equals(journal.PreviousSha256, "-", StringComparison.Ordinal))
        {
            ValidateSha256OrThrow(journal.PreviousSha256,
                "The update journal contains an invalid rollback hash.");
        }
        // Hashes are uppercased after validation so later ordinal comparisons with computed
        // digests succeed; the dash is kept as it is.
        journal.ExpectedNewSha256 = NormalizeSha256(journal.ExpectedNewSha256);
        if (!string.Equals(journal.PreviousSha256, "-", StringComparison.Ordinal))
        {
            journal.PreviousSha256 = NormalizeSha256(journal.PreviousSha256);
        }
        return journal;
    }

    /// <summary>
    /// Prepares the install directories: Program Files must have no reparse point on its path and
    /// pass the ACL checks, then the vendor directory and StartupUpdateService.AgentDirectory are
    /// created if missing and each checked for a reparse point and its ACL.
    /// </summary>
    internal static void EnsureProductionAgentDirectoryOrThrow()
    {
        var programFiles = Path.GetFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                .TrimEnd(Path.DirectorySeparatorChar,
                         Path.AltDirectorySeparatorChar);
        EnsureDirectoryTreeHasNoReparsePointsOrThrow(programFiles);
        EnsureDirectoryAclIsTrustedOrThrow(programFiles);

        var vendorDirectory = Path.Combine(programFiles, "GarvoRo");
        var agentDirectory = Path.GetFullPath(
            StartupUpdateService.AgentDirectory);
        // The vendor directory is handled before the agent directory, and each is checked after
        // creation, so a directory that already existed must meet the same rules as a new one.
        foreach (var directory in new[] { vendorDirectory, agentDirectory })
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var info = new DirectoryInfo(directory);
            info.Refresh();
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The update-agent directory is a reparse point.");
            }
            EnsureDirectoryAclIsTrustedOrThrow(directory);
        }
    }

    /// <summary>
    /// Deletes the legacy .config sidecar beside the production live path; a missing file is a
    /// no-op and a failed delete throws.
    /// </summary>
    internal static void RemoveLegacyConfigurationOrThrow(string livePath)
    {
        RemoveLegacyConfigurationCoreOrThrow(livePath, true);
    }

    private static void RemoveLegacyConfigurationCoreOrThrow(
        string livePath,
        bool enforceTrustedDirectory)
    {
        ValidateLivePath(livePath, enforceTrustedDirectory);

        // A sidecar .config file is legacy; it is removed without being used.
        DeleteInternalFileStrict(
            livePath + ".config",
            enforceTrustedDirectory);
    }

    /// <summary>
    /// Production mode requires the fixed agent path plus the full directory-chain ACL checks;
    /// otherwise only the reparse-point check on the parent chain applies.
    /// </summary>
    private static void ValidateLivePath(string livePath, bool enforceTrustedDirectory)
    {
        if (string.IsNullOrWhiteSpace(livePath))
        {
            throw new ArgumentException(
                "An installed agent path is required.",
                nameof(livePath));
        }

        if (enforceTrustedDirectory)
        {
            ValidateProductionLivePath(livePath);
            return;
        }

        var fullLivePath = Path.GetFullPath(livePath);
        var directory = Path.GetDirectoryName(fullLivePath);
        EnsureDirectoryTreeHasNoReparsePointsOrThrow(directory);
    }

    /// <summary>
    /// The full path must equal StartupUpdateService.AgentPath ignoring case, so relative or
    /// differently cased spellings of that path pass but no other location does.
    /// </summary>
    private static void ValidateProductionLivePath(string livePath)
    {
        var fullLivePath = Path.GetFullPath(livePath);
        var expectedLivePath = Path.GetFullPath(
            StartupUpdateService.AgentPath);
        if (!string.Equals(
                fullLivePath,
                expectedLivePath,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The update agent can only be replaced at its fixed Program Files path.");
        }

        var directory = Path.GetDirectoryName(fullLivePath)!;
        EnsureDirectoryTreeHasNoReparsePointsOrThrow(directory);
        EnsureTrustedDirectoryChainAclOrThrow(directory);
        // An existing live file must also be a regular file with an acceptable owner and ACL.
        EnsureInternalPathSafeIfPresent(fullLivePath, true);
    }

    /// <summary>
    /// Walks upward from the agent directory, checking each ACL, until it reaches Program Files,
    /// whose own ACL is also checked; reaching the root without meeting Program Files means the
    /// path lies outside it and throws.
    /// </summary>
    private static void EnsureTrustedDirectoryChainAclOrThrow(string directory)
    {
        // Trailing separators are removed on both sides of the comparison so a Program Files path
        // given with or without a final separator still matches.
        var programFiles = Path.GetFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                .TrimEnd(Path.DirectorySeparatorChar,
                         Path.AltDirectorySeparatorChar);
        var current = new DirectoryInfo(Path.GetFullPath(directory));

        while (current != null)
        {
            EnsureDirectoryAclIsTrustedOrThrow(current.FullName);
            if (string.Equals(
                    current.FullName.TrimEnd(Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar),
                    programFiles,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            current = current.Parent;
        }

        throw new InvalidDataException(
            "The update-agent directory is outside the trusted Program Files tree.");
    }

    private static void EnsureDirectoryTreeHasNoReparsePointsOrThrow(
        string directory)
    {
        // The directory must already exist; it and every ancestor up to the root are examined.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException(
                "The trusted update-agent directory does not exist.");
        }

        // Validate every existing ancestor as well as the target directory.
        var current = new DirectoryInfo(Path.GetFullPath(directory));
        while (current != null)
        {
            // Refresh re-reads the attributes so each check sees current state rather than cached
            // data.
            current.Refresh();
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "The update-agent path traverses a reparse-point directory.");
            }
            current = current.Parent;
        }
    }

    /// <summary>
    /// Reads only the owner and access sections; a directory fails if its owner is outside
    /// PrivilegedWriterSids or any applicable allow ACE grants write-capable rights to another
    /// principal.
    /// </summary>
    private static void EnsureDirectoryAclIsTrustedOrThrow(string directory)
    {
        var directoryInfo = new DirectoryInfo(directory);
        var security = directoryInfo.GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner);

        EnsureOwnerIsPrivilegedOrThrow(security, "The update-agent directory");
        EnsureAclHasNoUnprivilegedWriterOrThrow(
            security.GetAccessRules(
                    true,
                    true,
                    typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>(),
            "The update-agent directory");
    }

    /// <summary>
    /// File counterpart of EnsureDirectoryAclIsTrustedOrThrow with the same owner and ACE rules.
    /// </summary>
    private static void EnsureFileAclIsTrustedOrThrow(string path)
    {
        var fileInfo = new FileInfo(path);
        var security = fileInfo.GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner);

        EnsureOwnerIsPrivilegedOrThrow(security, "An update-agent file");
        EnsureAclHasNoUnprivilegedWriterOrThrow(
            security.GetAccessRules(
                    true,
                    true,
                    typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>(),
            "An update-agent file");
    }

    /// <summary>
    /// An owner can rewrite the DACL whatever its entries say, so an owner outside
    /// PrivilegedWriterSids fails even when every ACE passes.
    /// </summary>
    private static void EnsureOwnerIsPrivilegedOrThrow(
        FileSystemSecurity security,
        string displayName)
    {
        var owner = security.GetOwner(typeof(SecurityIdentifier))
            as SecurityIdentifier;
        if (owner is null
            || !PrivilegedWriterSids.Contains(owner.Value))
        {
            throw new InvalidDataException(
                displayName + " is owned by an untrusted principal that can rewrite its DACL.");
        }
    }

    /// <summary>
    /// Callers include inherited rules. Inherit-only ACEs are skipped because they apply to
    /// children rather than this object, and deny ACEs and those without any DangerousWriteRights
    /// bit are skipped too; every remaining allow ACE must name a SID in PrivilegedWriterSids.
    /// </summary>
    private static void EnsureAclHasNoUnprivilegedWriterOrThrow(
        IEnumerable<FileSystemAccessRule> rules,
        string displayName)
    {
        foreach (var rule in rules)
        {
            if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0
                || rule.AccessControlType != AccessControlType.Allow
                || (rule.FileSystemRights & DangerousWriteRights) == 0)
            {
                continue;
            }

            if (rule.IdentityReference is not SecurityIdentifier sid
                || !PrivilegedWriterSids.Contains(sid.Value))
            {
                throw new InvalidDataException(
                    displayName + " grants write-capable access to an untrusted principal.");
            }
        }
    }

    /// <summary>
    /// File.Exists is false for directories, so the Directory.Exists check makes a directory at an
    /// aid path reach EnsureRegularFileOrThrow and throw instead of being ignored.
    /// </summary>
    private static void EnsureInternalPathSafeIfPresent(string path, bool enforceTrustedDirectory)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }

        EnsureRegularFileOrThrow(path);
        if (enforceTrustedDirectory)
        {
            EnsureFileAclIsTrustedOrThrow(path);
        }
    }

    /// <summary>
    /// A failure to read attributes, such as a missing file, is turned into InvalidDataException
    /// like the other transaction errors.
    /// </summary>
    private static void EnsureRegularFileOrThrow(string path)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (Exception exception)
        {
            throw new InvalidDataException(
                "An update-agent transaction file is missing or inaccessible.",
                exception);
        }

        // Directories and reparse points are both rejected, so every aid and live path must be a
        // plain file.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException(
                "An update-agent transaction path is not a regular file.");
        }
    }

    /// <summary>
    /// Refuses any existing file or directory at the backup name before a commit.
    /// </summary>
    private static void EnsurePathDoesNotExistOrThrow(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException(
                "An update-agent rollback path already exists.");
        }
    }

    /// <summary>
    /// Deletes a file with up to five attempts, sleeping 200, 400, 600 and 800 ms between them (2 s
    /// in all), and throws InvalidDataException naming the path and last error if it still exists;
    /// a missing path returns at once.
    /// </summary>
    private static void DeleteInternalFileStrict(
        string path,
        bool enforceTrustedDirectory)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }

        EnsureInternalPathSafeIfPresent(path, enforceTrustedDirectory);

        Exception? last = null;
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                File.Delete(path);
                last = null;
                break;
            }
            catch (Exception exception)
            {
                last = exception;
                if (attempt < 5)
                {
                    Thread.Sleep(200 * attempt);
                }
            }
        }

        // Success is judged by the path no longer existing, not by the outcome of the last
        // attempt.
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new InvalidDataException(
                "An update-agent transaction file could not be removed: "
                + path
                + (last is null
                    ? string.Empty
                    : " (" + last.GetType().Name + ": " + last.Message + ")"));
        }
    }

    /// <summary>
    /// Returns true for a missing or deleted path and false when retries could not remove it;
    /// callers use the result to decide whether the journal may go.
    /// </summary>
    private static bool TryDeleteInternalFileForCleanup(
        string path,
        bool enforceTrustedDirectory)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return true;
        }

        // An unsafe path still throws. A delete that fails returns false so
        // cleanup callers preserve their journal.
        EnsureInternalPathSafeIfPresent(path, enforceTrustedDirectory);
        try
        {
            DeleteInternalFileStrict(path, enforceTrustedDirectory);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Swallows every exception; used where another exception is already being rethrown.
    /// </summary>
    private static void TryDeleteInternalFile(
        string path,
        bool enforceTrustedDirectory)
    {
        try
        {
            DeleteInternalFileStrict(path, enforceTrustedDirectory);
        }
        catch
        {
            // Best-effort cleanup: the failing transaction's primary outcome is
            // still returned to the caller.
        }
    }
}
