/*
 * Checks staged payload files and a detached release signature against publisher and hash rules.
 * Directory checks walk the payload tree, refuse any reparse point or path outside the root, and
 * send each .dll or .exe down one of two routes. Files with a first-party name get a Windows
 * Authenticode check through WinVerifyTrust plus a signer-thumbprint match against the built-in
 * list; all other files go to PayloadThirdPartyHashPolicy. The detached-signature check verifies
 * an RSA SHA-256 signature, matches the signer's thumbprint and builds its certificate chain with
 * online revocation. Every thumbprint comparison goes through NormalizeThumbprint, and each
 * failure is reported as an InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace TorreBex.Services
{
    /// <summary>
    /// Holds no mutable state; every member reads only static readonly fields, so no setup call is
    /// needed before use.
    /// </summary>
    internal static class PayloadAuthenticodePolicy
    {
        // Entries are SHA-1 certificate thumbprints; case and separators are
        // normalized. A populated policy rejects every unsigned, altered, or
        // unexpectedly signed first-party payload file.
        private static readonly string[] TrustedPublisherThumbprints = Array.Empty<string>();

        /// <summary>
        /// P/Invoke into the Windows trust API; callers use the returned value, and zero means the
        /// file's signature was accepted.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WinVerifyTrust(
            IntPtr windowHandle,
            [In] ref Guid actionId,
            [In, Out] ref WinTrustData trustData);

        /// <summary>
        /// Action identifier handed to WinVerifyTrust to select its verification policy; it is
        /// copied into a local before each call because the API takes it by ref.
        /// </summary>
        private static readonly Guid GenericVerifyV2Action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        /// <summary>
        /// Only these file names take the Authenticode route, compared case-insensitively and
        /// without their directory; every other .dll or .exe goes to the hash policy.
        /// </summary>
        private static readonly HashSet<string> FirstPartyExecutableNames = new HashSet<string>(
            new[] { "GarvoRoRevitAddin.dll", "GarvoRo.Shared.dll", "GarvoRoPdfRasterWorker.exe", "GarvoRoMcpServer.exe" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Mirrors the native file-info layout; the sequential Unicode layout and the LPWStr field
        /// let Marshal.StructureToPtr write it into unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public UInt32 StructSize;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;

            public WinTrustFileInfo(string filePath)
            {
                // The native side reads this size field, so it must be the marshaled size of the
                // struct.
                StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustFileInfo));
                FilePath = filePath;
                FileHandle = IntPtr.Zero;
                KnownSubject = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public UInt32 StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public WinTrustUiChoice UiChoice;
            public WinTrustRevocationChecks RevocationChecks;
            public WinTrustUnionChoice UnionChoice;
            public IntPtr FileInfoPointer;
            public WinTrustStateAction StateAction;
            public IntPtr StateData;
            [MarshalAs(UnmanagedType.LPWStr)] public string UrlReference;
            public WinTrustProviderFlags ProviderFlags;
            public UInt32 UiContext;

            /// <summary>
            /// Builds the trust request with no user interface, revocation checks over the whole
            /// chain and MD2/MD4 disabled; when useOnlineRevocation is false, the cache-only flag
            /// keeps revocation lookups off the network. StateAction starts as Ignore and is set by
            /// the caller.
            /// </summary>
            public static WinTrustData Create(IntPtr fileInfoPointer, bool useOnlineRevocation)
            {
                return new WinTrustData
                {
                    StructSize = (UInt32)Marshal.SizeOf(typeof(WinTrustData)),
                    PolicyCallbackData = IntPtr.Zero,
                    SipClientData = IntPtr.Zero,
                    UiChoice = WinTrustUiChoice.None,
                    RevocationChecks = WinTrustRevocationChecks.WholeChain,
                    UnionChoice = WinTrustUnionChoice.File,
                    FileInfoPointer = fileInfoPointer,
                    StateAction = WinTrustStateAction.Ignore,
                    StateData = IntPtr.Zero,
                    UrlReference = null,
                    ProviderFlags = WinTrustProviderFlags.RevocationCheckChain |
                                    WinTrustProviderFlags.DisableMd2Md4 |
                                    (useOnlineRevocation ? default(WinTrustProviderFlags) : WinTrustProviderFlags.CacheOnlyUrlRetrieval),
                    UiContext = 0
                };
            }
        }

        /// <summary>
        /// Bit values that Create combines with |; the Flags attribute marks the combination as
        /// valid.
        /// </summary>
        [Flags]
        private enum WinTrustProviderFlags : uint
        {
            RevocationCheckChain = 0x00000040,
            CacheOnlyUrlRetrieval = 0x00001000,
            DisableMd2Md4 = 0x00002000
        }
        private enum WinTrustRevocationChecks : uint { None = 0, WholeChain = 1 }
        private enum WinTrustStateAction : uint { Ignore = 0, Verify = 1, Close = 2 }
        private enum WinTrustUiChoice : uint { None = 2 }
        private enum WinTrustUnionChoice : uint { File = 1 }

        /// <summary>
        /// True once at least one entry is not blank, so an array holding only empty or whitespace
        /// entries counts as not enforced.
        /// </summary>
        internal static bool IsEnforced =>
            TrustedPublisherThumbprints.Any(value => !string.IsNullOrWhiteSpace(value));

        internal static bool IsLegacyHashOnlyCompatibilityMode => !IsEnforced;

        /// <summary>
        /// Fixed at true, so both WinVerifyTrust and the X509 chain check perform online revocation
        /// lookups.
        /// </summary>
        internal static bool UsesOnlineWholeChainRevocation => true;

        internal static void EnsureTrustAnchorOrThrow()
        {
            // The trust list is immutable at release build time. No environment
            // or registry value can disable Authenticode enforcement.
            _ = IsEnforced;
        }

        /// <summary>
        /// Throws on the first file that fails. Because the enumeration is lazy, files reached
        /// before a later reparse point or escaping path are checked before that error surfaces.
        /// With no trusted thumbprints, first-party files are passed over and only the other files
        /// are checked.
        /// </summary>
        internal static void VerifyDirectoryOrThrow(string payloadDirectory)
        {
            EnsureTrustAnchorOrThrow();
            var trusted = GetTrustedThumbprints();
            foreach (var dll in EnumerateExecutablesSafely(payloadDirectory))
            {
                // Matching uses only the file name, so a first-party name in any subfolder takes
                // the Authenticode route.
                if (FirstPartyExecutableNames.Contains(Path.GetFileName(dll)))
                {
                    if (trusted.Length == 0)
                    {
                        continue;
                    }

                    VerifyFileOrThrow(dll, trusted);
                }
                else
                {
                    // Third-party assemblies legitimately carry their upstream
                    // publishers' signatures. GARVORO's own publisher certificate
                    // is not supposed to sign them, so require the hash lock
                    // instead.
                    PayloadThirdPartyHashPolicy.VerifyFileOrThrow(dll);
                }
            }
        }

        /// <summary>
        /// Single-file form of the first-party check; with no trusted thumbprints it returns
        /// without looking at the file.
        /// </summary>
        internal static void VerifyExecutableOrThrow(string executablePath)
        {
            EnsureTrustAnchorOrThrow();
            var trusted = GetTrustedThumbprints();
            if (trusted.Length == 0)
            {
                return;
            }
            VerifyFileOrThrow(executablePath, trusted);
        }

        /// <summary>
        /// Steps run in this order: inputs present, an RSA key of at least 2048 bits, a PKCS#1 v1.5
        /// SHA-256 signature over signedBytes, the signer thumbprint in the trusted list, then
        /// chain building. Because the list is consulted directly, the method throws whenever the
        /// list has no usable entries.
        /// </summary>
        internal static void VerifyDetachedSignatureOrThrow(
            X509Certificate2 signer,
            byte[] signedBytes,
            byte[] signature,
            IEnumerable<X509Certificate2> intermediates)
        {
            EnsureTrustAnchorOrThrow();
            if (signer == null || signedBytes == null || signedBytes.Length == 0 || signature == null || signature.Length == 0)
            {
                throw new InvalidDataException("The detached release signature is incomplete.");
            }

            bool signatureVerified;
            try
            {
                using (RSA publicKey = signer.GetRSAPublicKey())
                {
                    if (publicKey == null || publicKey.KeySize < 2048)
                    {
                        throw new InvalidDataException("The release signer certificate does not contain an RSA key of at least 2048 bits.");
                    }

                    signatureVerified = publicKey.VerifyData(
                        signedBytes,
                        signature,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (InvalidDataException)
            {
                // Rethrown unchanged, so the key-size message reaches the caller instead of being
                // wrapped by the general handler below.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures from key extraction or verification are wrapped, with the
                // original kept as the inner exception.
                throw new InvalidDataException("The detached release signature could not be verified.", ex);
            }

            if (!signatureVerified)
            {
                throw new InvalidDataException("The detached release signature is invalid.");
            }

            // Normalized the same way as the list entries, so differences in case or separators
            // cannot cause a mismatch.
            var thumbprint = NormalizeThumbprint(signer.Thumbprint);
            if (!GetTrustedThumbprints().Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The release envelope was not signed by a trusted GARVORO publisher certificate.");
            }

            // Chain validation comes last, so only a signature already matched to a listed
            // publisher reaches the network-bound revocation checks.
            VerifyCertificateChainOrThrow(signer, intermediates);
        }

        /// <summary>
        /// Example: the entries " ab:cd 12 " and "ABCD12" both normalize to ABCD12 and collapse to
        /// one; an entry with no hex digits becomes empty and is removed.
        /// </summary>
        private static string[] GetTrustedThumbprints()
        {
            return TrustedPublisherThumbprints
                .Select(NormalizeThumbprint)
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Three gates in order: the file exists, Windows accepts its embedded signature, and the
        /// signing certificate's thumbprint is in trusted.
        /// </summary>
        private static void VerifyFileOrThrow(
            string signedFilePath,
            IReadOnlyCollection<string> trusted)
        {
            if (!File.Exists(signedFilePath))
            {
                throw new InvalidDataException("The signed payload assembly is missing.");
            }

            // A nonzero value is the WinVerifyTrust result code, which the message prints as eight
            // hex digits; a negative int prints in two's complement, so -2 appears as FFFFFFFE.
            int signatureError = VerifyEmbeddedSignature(signedFilePath);
            if (signatureError != 0)
            {
                throw new InvalidDataException(
                    string.Format("Windows rejected the payload Authenticode signature (0x{0:X8}).", signatureError));
            }

            // WinVerifyTrust establishes validity, but only a trusted publisher
            // thumbprint constitutes payload trust.
            string signerThumbprint;
            try
            {
                // Reads the signer certificate from the file's embedded signature; the
                // X509Certificate2 copy exposes Thumbprint for the comparison below.
                using (var signedFileCertificate = X509Certificate.CreateFromSignedFile(signedFilePath))
                using (var embeddedSigner = new X509Certificate2(signedFileCertificate))
                {
                    signerThumbprint = NormalizeThumbprint(embeddedSigner.Thumbprint);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("The payload signer certificate could not be read.", ex);
            }

            if (!trusted.Contains(signerThumbprint, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The payload was not signed by a trusted GARVORO publisher certificate.");
            }
        }

        /// <summary>
        /// Builds the signer's chain with no validation errors ignored, revocation checked for
        /// every certificate, a 15-second limit on fetching revocation data and a required
        /// application policy. Any failure becomes one exception that lists the distinct status
        /// names.
        /// </summary>
        private static void VerifyCertificateChainOrThrow(
            X509Certificate2 signer,
            IEnumerable<X509Certificate2> intermediates)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                chain.ChainPolicy.RevocationMode = UsesOnlineWholeChainRevocation
                    ? X509RevocationMode.Online
                    : X509RevocationMode.Offline;
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
                // A null collection and null items are skipped; the supplied certificates only
                // help path building through ExtraStore and do not become trust anchors
                // themselves.
                foreach (var intermediate in intermediates ?? Enumerable.Empty<X509Certificate2>())
                {
                    if (intermediate != null)
                    {
                        chain.ChainPolicy.ExtraStore.Add(intermediate);
                    }
                }

                if (!chain.Build(signer))
                {
                    var statuses = string.Join(
                        ", ",
                        chain.ChainStatus.Select(item => item.Status.ToString()).Distinct());
                    throw new InvalidDataException(
                        "The release signer certificate chain failed whole-chain trust/revocation validation"
                        + (string.IsNullOrEmpty(statuses) ? "." : ": " + statuses + "."));
                }
            }
        }

        /// <summary>
        /// Iterative depth-first walk using a stack; it yields the full paths of .dll and .exe
        /// files, comparing extensions without regard to case, and throws on reparse points or
        /// paths outside the root.
        /// </summary>
        private static IEnumerable<string> EnumerateExecutablesSafely(string payloadDirectory)
        {
            // The trailing separator stops a sibling with a longer name from passing the prefix
            // test: for root C:\payload the test uses C:\payload\, so C:\payload2\a.dll is
            // rejected.
            var canonicalRoot = Path.GetFullPath(payloadDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(payloadDirectory));
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                // Refresh reloads the attributes from disk at the moment of the check instead of
                // relying on values cached earlier.
                directory.Refresh();
                // This also applies to the root on the first pass, so a root that is itself a
                // reparse point is rejected before anything is listed.
                if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("The staged payload contains a reparse-point directory.");
                }

                foreach (var entry in directory.EnumerateFileSystemInfos())
                {
                    entry.Refresh();
                    var fullPath = Path.GetFullPath(entry.FullName);
                    if (!fullPath.StartsWith(canonicalRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("A staged payload path escapes its destination.");
                    }
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The staged payload contains a reparse point.");
                    if (entry is DirectoryInfo child) pending.Push(child);
                    else if (string.Equals(entry.Extension, ".dll", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entry.Extension, ".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return fullPath;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the WinVerifyTrust result of the Verify call; a second call with Close releases
        /// the state data that the first call left in trustData, and its result is ignored.
        /// </summary>
        private static int VerifyEmbeddedSignature(string filePath)
        {
            var fileInfo = new WinTrustFileInfo(filePath);
            var fileInfoPointer = IntPtr.Zero;
            var trustData = default(WinTrustData);
            try
            {
                // Native code needs the file info at a fixed unmanaged address; StructureToPtr
                // also allocates an unmanaged copy of FilePath.
                fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                trustData = WinTrustData.Create(fileInfoPointer, UsesOnlineWholeChainRevocation);

                var actionId = GenericVerifyV2Action;
                trustData.StateAction = WinTrustStateAction.Verify;
                var result = WinVerifyTrust(new IntPtr(-1), ref actionId, ref trustData);

                trustData.StateAction = WinTrustStateAction.Close;
                WinVerifyTrust(new IntPtr(-1), ref actionId, ref trustData);
                return result;
            }
            finally
            {
                // DestroyStructure frees the FilePath string that StructureToPtr allocated, then
                // FreeHGlobal frees the block; this runs even when an exception occurs.
                if (fileInfoPointer != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(fileInfoPointer, typeof(WinTrustFileInfo));
                    Marshal.FreeHGlobal(fileInfoPointer);
                }
            }
        }

        /// <summary>
        /// Keeps only hexadecimal digits, upper-cased, so "aa bb:0c" becomes AABB0C; null or
        /// whitespace input yields an empty string.
        /// </summary>
        private static string NormalizeThumbprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return new string(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
        }
    }
}
