/*
 * Verifies a signed release envelope and uses it to check downloaded and extracted payload files.
 * ParseAndVerifyOrThrow decodes the JSON envelope and hands the signer certificate, chain,
 * detached signature and canonical bytes to the signature check. Only after that does it parse the
 * canonical text into metadata plus a sorted per-file inventory of path, size and lowercase
 * SHA-256. RequireForInstallationOrThrow, VerifyArchiveInventoryOrThrow and
 * VerifyExtractedYearInventoryOrThrow then test that envelope against a requested version, a ZIP
 * archive and one extracted year folder. An unsigned envelope is accepted only in legacy hash-only
 * compatibility mode. Such an envelope carries an empty inventory, and those three checks return
 * early for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace TorreBex.Services
{
    /// <summary>
    /// One signed inventory record: Path is relative with '/' separators, and Sha256 is hex.
    /// </summary>
    internal sealed class ReleasePayloadInventoryEntry
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Channel through ChangelogEnglish and Inventory come from the signed canonical text.
    /// EnvelopeJson and SignedPayloadSha256 are set after the signature check.
    /// IsLegacyDebugEnvelope is true only for the unsigned legacy form, whose Inventory is empty.
    /// </summary>
    internal sealed class VerifiedReleaseEnvelope
    {
        internal string Channel { get; set; }
        internal string Version { get; set; }
        internal string PayloadUrl { get; set; }
        internal string PayloadSha256 { get; set; }
        internal string InstallerUrl { get; set; }
        internal string InstallerSha256 { get; set; }
        internal string Changelog { get; set; }
        internal string ChangelogEnglish { get; set; }
        internal string SignedPayloadSha256 { get; set; }
        internal string EnvelopeJson { get; set; }
        internal bool IsLegacyDebugEnvelope { get; set; }
        internal IReadOnlyList<ReleasePayloadInventoryEntry> Inventory { get; set; }
    }

    internal static class PayloadReleaseEnvelopePolicy
    {
        internal const string RequiredChannel = "stable";
        internal const int MaximumEnvelopeBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Cap of 1.5 MiB (1,572,864 bytes) on the decoded canonical text, which holds the whole
        /// per-file inventory.
        /// </summary>
        const int MaximumCanonicalPayloadBytes = 1024 * 1024 + 512 * 1024;
        const int MaximumCertificateBytes = 64 * 1024;
        const int MaximumSignatureBytes = 16 * 1024;
        /// <summary>
        /// Largest number of intermediate certificates accepted in certificate_chain_base64.
        /// </summary>
        const int MaximumCertificateChainLength = 12;
        const string CanonicalHeader = "GARVORO-RELEASE-PAYLOAD-V1";
        const string SignatureAlgorithm = "RSA-SHA256-PKCS1";

        /// <summary>
        /// Checks run cheapest first: overall size, JSON shape, schema and algorithm, bounded
        /// base64 decoding and certificate parsing, then the signature call. The canonical bytes
        /// are parsed only after that call returns without throwing, and the parsed metadata is
        /// then checked by ValidateCommercialMetadata.
        /// </summary>
        internal static VerifiedReleaseEnvelope ParseAndVerifyOrThrow(string envelopeJson)
        {
            // The limit is measured on the UTF-8 encoding, so non-ASCII text counts by its encoded
            // size.
            if (string.IsNullOrWhiteSpace(envelopeJson) ||
                Encoding.UTF8.GetByteCount(envelopeJson) > MaximumEnvelopeBytes)
                throw new InvalidDataException(
                    "The signed release envelope is missing or too large.");

            ReleaseEnvelopeWire wire;
            try
            {
                // MaxJsonLength counts characters and RecursionLimit caps nesting depth. Any
                // deserializer failure, including hitting these limits, becomes
                // InvalidDataException. A leading U+FEFF is removed before deserializing.
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = MaximumEnvelopeBytes,
                    RecursionLimit = 32
                };
                wire = serializer.Deserialize<ReleaseEnvelopeWire>(
                    envelopeJson.TrimStart('\uFEFF'));
            }
            catch (Exception exception)
            {
                throw new InvalidDataException("The release envelope is not valid JSON.", exception);
            }

            // A missing object, or one with neither a signed payload nor a schema version, is
            // taken as the unsigned legacy format. The same text is then reparsed as
            // LegacyReleaseManifest in compatibility mode and refused otherwise.
            if (wire == null || (string.IsNullOrWhiteSpace(wire.signed_payload_base64) &&
                wire.envelope_schema_version == 0))
            {
                if (PayloadAuthenticodePolicy.IsLegacyHashOnlyCompatibilityMode)
                    return ParseLegacyManifest(envelopeJson.TrimStart('\uFEFF'));
                throw new InvalidDataException("A signed GARVORO release envelope is required.");
            }

            // Only schema version 1 with the exact algorithm name passes. An envelope with a
            // payload but schema 0 fails here, while one with schema 1 but no payload fails in
            // DecodeBase64Bounded.
            if (wire.envelope_schema_version != 1 ||
                !string.Equals(
                    wire.signature_algorithm,
                    SignatureAlgorithm,
                    StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The release envelope schema or signature algorithm is unsupported.");

            // Each blob is decoded under its own byte cap, and all of them are decoded before any
            // certificate is built.
            byte[] canonicalBytes = DecodeBase64Bounded(
                wire.signed_payload_base64,
                MaximumCanonicalPayloadBytes,
                "signed payload");
            byte[] signatureBytes = DecodeBase64Bounded(
                wire.signature_base64,
                MaximumSignatureBytes,
                "detached signature");
            byte[] certificateBytes = DecodeBase64Bounded(
                wire.signer_certificate_base64,
                MaximumCertificateBytes,
                "signer certificate");
            // A missing chain counts as empty, and its length is limited before any chain
            // certificate is decoded.
            string[] chainWire = wire.certificate_chain_base64 ?? Array.Empty<string>();
            if (chainWire.Length > MaximumCertificateChainLength)
                throw new InvalidDataException(
                    "The release envelope certificate chain is too long.");

            // The signer is released by using and each chain certificate in finally. If decoding
            // fails part way through the chain, the certificates already created are still
            // disposed.
            using (X509Certificate2 signer = CreateCertificate(
                certificateBytes,
                "signer certificate"))
            {
                List<X509Certificate2> chain = new List<X509Certificate2>();
                try
                {
                    foreach (string certificateText in chainWire)
                        chain.Add(CreateCertificate(
                            DecodeBase64Bounded(
                                certificateText,
                                MaximumCertificateBytes,
                                "chain certificate"),
                            "chain certificate"));

                    PayloadAuthenticodePolicy.VerifyDetachedSignatureOrThrow(
                        signer,
                        canonicalBytes,
                        signatureBytes,
                        chain);
                }
                finally
                {
                    foreach (X509Certificate2 certificate in chain)
                        certificate.Dispose();
                }
            }

            // EnvelopeJson keeps the original string, BOM included. SignedPayloadSha256 is the
            // lowercase hex SHA-256 of the exact signed bytes.
            VerifiedReleaseEnvelope envelope = ParseCanonicalPayload(canonicalBytes);
            envelope.EnvelopeJson = envelopeJson;
            envelope.SignedPayloadSha256 = ComputeSha256(canonicalBytes);
            ValidateCommercialMetadata(envelope);
            return envelope;
        }

        /// <summary>
        /// Unsigned or legacy envelopes are refused unless compatibility mode is on, in which case
        /// no version check happens at all. Otherwise the signed version must equal expectedVersion
        /// ordinally, with no trimming or case folding.
        /// </summary>
        internal static void RequireForInstallationOrThrow(
            VerifiedReleaseEnvelope envelope,
            string expectedVersion)
        {
            if (envelope == null || envelope.IsLegacyDebugEnvelope)
            {
                if (PayloadAuthenticodePolicy.IsLegacyHashOnlyCompatibilityMode)
                    return;
                throw new InvalidDataException(
                    "A verified signed release envelope is required for installation.");
            }

            if (!string.Equals(envelope.Version, expectedVersion, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The signed release version does not match the requested payload version.");
        }

        /// <summary>
        ///     ZIP directory entries contain no independently signed leaf data.
        ///     The signed inventory is authoritative for byte-bearing file
        ///     entries; an unlisted byte-bearing file is rejected.
        /// </summary>
        internal static void VerifyArchiveInventoryOrThrow(
            ZipArchive archive,
            VerifiedReleaseEnvelope envelope)
        {
            // Without a signed inventory the archive passes only in compatibility mode; otherwise
            // it is refused.
            if (envelope == null || envelope.IsLegacyDebugEnvelope)
            {
                if (PayloadAuthenticodePolicy.IsLegacyHashOnlyCompatibilityMode)
                    return;
                throw new InvalidDataException(
                    "The archive cannot be verified without a signed release inventory.");
            }

            // Keys are entry names with '\' turned into '/', so "a\b.dll" and "a/b.dll" collide
            // and the archive is rejected rather than one entry shadowing the other.
            Dictionary<string, ReleasePayloadInventoryEntry> actual =
                new Dictionary<string, ReleasePayloadInventoryEntry>(StringComparer.Ordinal);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (IsDirectoryEntry(entry))
                    continue;

                string relative = entry.FullName.Replace('\\', '/');
                if (actual.ContainsKey(relative))
                    throw new InvalidDataException(
                        "The payload archive contains a duplicate signed-inventory path.");
                // Size is the entry's uncompressed length, and hashing reads the whole
                // decompressed stream, so every file entry is fully inflated once here.
                actual.Add(relative, new ReleasePayloadInventoryEntry
                {
                    Path = relative,
                    Size = entry.Length,
                    Sha256 = ComputeEntrySha256(entry)
                });
            }

            // The full signed inventory is compared: every signed entry must appear with matching
            // size and hash, and no unlisted file entry may exist.
            CompareInventoriesOrThrow(envelope.Inventory, actual.Values, "archive");
        }

        /// <summary>
        ///     The signed year inventory binds every extracted file's exact
        ///     path, byte size, and content.
        /// </summary>
        internal static void VerifyExtractedYearInventoryOrThrow(
            string extractedRoot,
            string year,
            VerifiedReleaseEnvelope envelope)
        {
            if (envelope == null || envelope.IsLegacyDebugEnvelope)
            {
                if (PayloadAuthenticodePolicy.IsLegacyHashOnlyCompatibilityMode)
                    return;
                throw new InvalidDataException(
                    "Extracted files cannot be verified without a signed release inventory.");
            }

            // Keeps only signed entries under this year's folder, minus that folder's .addin file,
            // and strips the prefix. For year "Y", "Y/bin/a.dll" becomes "bin/a.dll", matching
            // paths relative to extractedRoot.
            string prefix = year + "/";
            ReleasePayloadInventoryEntry[] expected = envelope.Inventory
                .Where(item => item.Path.StartsWith(prefix, StringComparison.Ordinal) &&
                               !string.Equals(
                                   item.Path,
                                   prefix + "GarvoRoRevitAddin.addin",
                                   StringComparison.Ordinal))
                .Select(item => new ReleasePayloadInventoryEntry
                {
                    Path = item.Path.Substring(prefix.Length),
                    Size = item.Size,
                    Sha256 = item.Sha256
                })
                .ToArray();

            // The root ends in exactly one separator, so the prefix test below accepts
            // "C:\stage\x" but not a sibling such as "C:\stage2\x".
            string root = Path.GetFullPath(extractedRoot)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            List<ReleasePayloadInventoryEntry> actual =
                new List<ReleasePayloadInventoryEntry>();
            foreach (string path in Directory.EnumerateFiles(
                extractedRoot,
                "*",
                SearchOption.AllDirectories))
            {
                string full = Path.GetFullPath(path);
                // Each enumerated file must resolve inside the root, compared case-insensitively.
                // The first file that does not aborts the whole check.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "An extracted payload file escaped its staging directory.");

                FileInfo info = new FileInfo(full);
                // A file carrying the reparse-point attribute is refused before it is hashed.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(
                        "The extracted payload contains a reparse-point file.");

                // Relative paths use '/' and hashes are lowercased, matching the signed form of
                // each entry.
                actual.Add(new ReleasePayloadInventoryEntry
                {
                    Path = full.Substring(root.Length).Replace('\\', '/'),
                    Size = info.Length,
                    Sha256 = PayloadReleasePolicy.ComputeSha256(full).ToLowerInvariant()
                });
            }

            // Any extra or missing file, or any size or hash difference under extractedRoot, fails
            // the check.
            CompareInventoriesOrThrow(
                expected,
                actual,
                "extracted Revit " + year);
        }

        /// <summary>
        /// Expects strict UTF-8 with '\n' line ends only, no '\r' or NUL, and a final newline. The
        /// layout is the header, then eight fields in fixed order (channel, version, payload_url,
        /// payload_sha256, installer_url, installer_sha256, changelog, changelog_en), then
        /// file_count, then exactly that many "file:" records. Text fields and paths are
        /// base64url-encoded UTF-8, while hashes and numbers are raw.
        /// </summary>
        static VerifiedReleaseEnvelope ParseCanonicalPayload(byte[] canonicalBytes)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(canonicalBytes);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    "The signed release payload is not strict UTF-8.",
                    exception);
            }

            if (text.IndexOf('\r') >= 0 || text.IndexOf('\0') >= 0 ||
                !text.EndsWith("\n", StringComparison.Ordinal))
                throw new InvalidDataException("The signed release payload is not canonical.");

            // The final newline makes Split yield a trailing empty string, so N records need 10 +
            // N + 1 lines; e.g. N = 2 gives 13. The early check for 11 lines only guarantees room
            // for the fixed fields.
            string[] lines = text.Split('\n');
            int index = 0;
            if (lines.Length < 11 || !string.Equals(
                lines[index++],
                CanonicalHeader,
                StringComparison.Ordinal))
                throw new InvalidDataException("The signed release payload header is invalid.");

            VerifiedReleaseEnvelope envelope = new VerifiedReleaseEnvelope
            {
                Channel = ReadEncodedField(lines, ref index, "channel:"),
                Version = ReadEncodedField(lines, ref index, "version:"),
                PayloadUrl = ReadEncodedField(lines, ref index, "payload_url:"),
                PayloadSha256 = ReadRawField(lines, ref index, "payload_sha256:"),
                InstallerUrl = ReadEncodedField(lines, ref index, "installer_url:"),
                InstallerSha256 = ReadRawField(lines, ref index, "installer_sha256:"),
                Changelog = ReadEncodedField(lines, ref index, "changelog:"),
                ChangelogEnglish = ReadEncodedField(lines, ref index, "changelog_en:")
            };

            // The count must be plain digits from 1 to 5,000 and must print back identically,
            // which rejects leading zeros such as "07". It must also account for every remaining
            // line.
            string countText = ReadRawField(lines, ref index, "file_count:");
            int count;
            if (!int.TryParse(
                    countText,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out count) || count <= 0 || count > 5_000 ||
                !string.Equals(
                    count.ToString(CultureInfo.InvariantCulture),
                    countText,
                    StringComparison.Ordinal) ||
                lines.Length != index + count + 1)
                throw new InvalidDataException("The signed release inventory count is invalid.");

            List<ReleasePayloadInventoryEntry> inventory =
                new List<ReleasePayloadInventoryEntry>(count);
            string previousPath = null;
            for (int i = 0; i < count; i++)
            {
                string record = lines[index++];
                if (!record.StartsWith("file:", StringComparison.Ordinal))
                    throw new InvalidDataException("The signed release inventory record is invalid.");

                string payload = record.Substring("file:".Length);
                // A record is "file:" followed by base64url path, size and hash joined by single
                // colons. Exactly two colons are allowed, and an empty path or an empty size is
                // refused.
                int firstSeparator = payload.IndexOf(':');
                int secondSeparator = firstSeparator < 0 ? -1 :
                    payload.IndexOf(':', firstSeparator + 1);
                if (firstSeparator <= 0 || secondSeparator <= firstSeparator + 1 ||
                    payload.IndexOf(':', secondSeparator + 1) >= 0)
                    throw new InvalidDataException("The signed release inventory record is malformed.");

                string path = DecodeBase64UrlUtf8(payload.Substring(0, firstSeparator));
                string sizeText = payload.Substring(
                    firstSeparator + 1,
                    secondSeparator - firstSeparator - 1);
                string sha = payload.Substring(secondSeparator + 1);
                long size;
                // Sizes run from 0 to 268,435,456 bytes (256 MiB) under the same print-back rule
                // as the count, and the hash must be 64 lowercase hex characters.
                if (!long.TryParse(
                        sizeText,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out size) || size < 0 || size > 268_435_456L ||
                    !string.Equals(
                        size.ToString(CultureInfo.InvariantCulture),
                        sizeText,
                        StringComparison.Ordinal) ||
                    !IsLowerSha256(sha))
                    throw new InvalidDataException(
                        "The signed release inventory size or SHA-256 is invalid.");

                ValidateInventoryPath(path);
                // Paths must rise strictly in ordinal order, which rules out duplicates as well as
                // unsorted input.
                if (previousPath != null && string.CompareOrdinal(previousPath, path) >= 0)
                    throw new InvalidDataException(
                        "The signed release inventory is not uniquely sorted.");

                inventory.Add(new ReleasePayloadInventoryEntry
                {
                    Path = path,
                    Size = size,
                    Sha256 = sha
                });
                previousPath = path;
            }

            envelope.Inventory = inventory;
            return envelope;
        }

        /// <summary>
        /// Runs on values that already passed the signature call. The channel must be "stable", the
        /// version canonical, both URLs accepted by PayloadReleasePolicy and both hashes lowercase
        /// hex. Since paths are unique after parsing, the count test amounts to requiring a root
        /// version.json.
        /// </summary>
        static void ValidateCommercialMetadata(VerifiedReleaseEnvelope envelope)
        {
            if (!string.Equals(envelope.Channel, RequiredChannel, StringComparison.Ordinal) ||
                !InstallerPayloadArchive.IsCanonicalVersion(envelope.Version) ||
                !PayloadReleasePolicy.IsTrustedPayloadUrl(envelope.PayloadUrl) ||
                !IsLowerSha256(envelope.PayloadSha256) ||
                !PayloadReleasePolicy.IsTrustedInstallerUrl(envelope.InstallerUrl) ||
                !IsLowerSha256(envelope.InstallerSha256))
                throw new InvalidDataException(
                    "The signed release metadata is invalid for the stable customer channel.");

            if (envelope.Inventory.Count(item =>
                    string.Equals(item.Path, "version.json", StringComparison.Ordinal)) != 1)
                throw new InvalidDataException(
                    "The signed release inventory must contain exactly one root version.json.");
        }

        /// <summary>
        /// Both sides are sorted ordinally, then compared on count and position by position. Paths
        /// must match exactly, sizes must be equal, and hashes are compared case-insensitively. The
        /// first difference throws with displayName, but not the file path, in the message.
        /// </summary>
        static void CompareInventoriesOrThrow(
            IEnumerable<ReleasePayloadInventoryEntry> expectedItems,
            IEnumerable<ReleasePayloadInventoryEntry> actualItems,
            string displayName)
        {
            ReleasePayloadInventoryEntry[] expected = expectedItems
                .OrderBy(item => item.Path, StringComparer.Ordinal)
                .ToArray();
            ReleasePayloadInventoryEntry[] actual = actualItems
                .OrderBy(item => item.Path, StringComparer.Ordinal)
                .ToArray();
            if (expected.Length != actual.Length)
                throw new InvalidDataException(
                    "The " + displayName + " inventory count does not match the signed release.");

            for (int i = 0; i < expected.Length; i++)
            {
                if (!string.Equals(expected[i].Path, actual[i].Path, StringComparison.Ordinal) ||
                    expected[i].Size != actual[i].Size ||
                    !string.Equals(
                        expected[i].Sha256,
                        actual[i].Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "The " + displayName + " file inventory does not match the signed release.");
            }
        }

        /// <summary>
        /// BitConverter gives dash-separated uppercase pairs such as "AB-01-..."; removing the
        /// dashes and lowercasing yields "ab01...", 64 characters in all.
        /// </summary>
        static string ComputeEntrySha256(ZipArchiveEntry entry)
        {
            using (SHA256 sha = SHA256.Create())
            using (Stream stream = entry.Open())
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
        }

        /// <summary>
        /// Same lowercase hex format as ComputeEntrySha256, computed over an in-memory buffer.
        /// </summary>
        static string ComputeSha256(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(value))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
        }

        static string ReadEncodedField(string[] lines, ref int index, string prefix)
        {
            return DecodeBase64UrlUtf8(ReadRawField(lines, ref index, prefix));
        }

        /// <summary>
        /// Reads the line at index only if it starts with the expected prefix, and advances index
        /// only on success. This is what enforces the fixed field order.
        /// </summary>
        static string ReadRawField(string[] lines, ref int index, string prefix)
        {
            if (index >= lines.Length ||
                !lines[index].StartsWith(prefix, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The signed release payload field order is invalid.");
            return lines[index++].Substring(prefix.Length);
        }

        /// <summary>
        /// Accepts unpadded base64url only: any '=' is refused, and padding is restored from the
        /// length, so a 6-character value gets "==" and a remainder of 1 is refused. The decoded
        /// bytes must be strict UTF-8, and re-encoding must reproduce the input exactly, so only
        /// one spelling of given bytes is accepted.
        /// </summary>
        static string DecodeBase64UrlUtf8(string value)
        {
            if (value == null || value.IndexOf('=') >= 0)
                throw new InvalidDataException(
                    "A canonical release string has invalid base64url.");

            string standard = value
                .Replace('-', '+')
                .Replace('_', '/');
            switch (standard.Length % 4)
            {
                case 2: standard += "=="; break;
                case 3: standard += "="; break;
                case 0: break;
                default:
                    throw new InvalidDataException(
                        "A canonical release string has invalid base64url.");
            }

            try
            {
                byte[] raw = Convert.FromBase64String(standard);
                string decoded = new UTF8Encoding(false, true).GetString(raw);
                string canonical = Convert.ToBase64String(raw)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
                if (!string.Equals(canonical, value, StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "A canonical release string has non-canonical base64url.");
                return decoded;
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException(
                    "A canonical release string has invalid base64url.",
                    exception);
            }
        }

        /// <summary>
        /// Paths must be relative and '/'-separated: not empty, at most 512 characters, no
        /// backslash, no leading or trailing '/', and no empty, "." or ".." segment. So "a//b" and
        /// "../x" are both refused.
        /// </summary>
        static void ValidateInventoryPath(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 512 ||
                value.IndexOf('\\') >= 0 || value.StartsWith("/", StringComparison.Ordinal) ||
                value.EndsWith("/", StringComparison.Ordinal) ||
                value.Split('/').Any(segment => string.IsNullOrEmpty(segment) ||
                                                 string.Equals(segment, ".", StringComparison.Ordinal) ||
                                                 string.Equals(segment, "..", StringComparison.Ordinal)))
                throw new InvalidDataException(
                    "The signed release inventory contains an unsafe path.");
        }

        /// <summary>
        /// Only exactly 64 characters from 0-9 and a-f pass, so uppercase hex is refused at parse
        /// time.
        /// </summary>
        static bool IsLowerSha256(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length == 64 &&
                   value.All(character => (character >= '0' && character <= '9') ||
                                          (character >= 'a' && character <= 'f'));
        }

        static byte[] DecodeBase64Bounded(
            string value,
            int maximumBytes,
            string displayName)
        {
            // The character cap is the padded base64 length for maximumBytes plus 4. For the 16
            // KiB signature limit it is (16384 + 2) / 3 * 4 + 4 = 21852. The decoded length is
            // still checked against maximumBytes, and an empty result is refused.
            int maximumCharacters = ((maximumBytes + 2) / 3 * 4) + 4;
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumCharacters)
                throw new InvalidDataException(
                    "The release envelope " + displayName + " is missing or too large.");

            try
            {
                byte[] decoded = Convert.FromBase64String(value);
                if (decoded.Length == 0 || decoded.Length > maximumBytes)
                    throw new InvalidDataException(
                        "The release envelope " + displayName + " is missing or too large.");
                return decoded;
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException(
                    "The release envelope " + displayName + " is not valid base64.",
                    exception);
            }
        }

        /// <summary>
        /// Any parsing failure is rethrown as InvalidDataException naming which certificate was
        /// bad.
        /// </summary>
        static X509Certificate2 CreateCertificate(byte[] bytes, string displayName)
        {
            try
            {
                return new X509Certificate2(bytes);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    "The release envelope " + displayName + " is invalid.",
                    exception);
            }
        }

        /// <summary>
        /// Only a trailing '/' or '\' marks a directory entry. Such entries carry no signed data
        /// and are skipped.
        /// </summary>
        static bool IsDirectoryEntry(ZipArchiveEntry entry)
        {
            return entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                   entry.FullName.EndsWith("\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds an unsigned envelope from flat legacy JSON after checking its version, URLs and
        /// hashes. Channel is forced to "stable", IsLegacyDebugEnvelope is set and the inventory is
        /// left empty, so later checks accept it only in compatibility mode.
        /// </summary>
        static VerifiedReleaseEnvelope ParseLegacyManifest(string json)
        {
            LegacyReleaseManifest manifest;
            try
            {
                manifest = new JavaScriptSerializer()
                    .Deserialize<LegacyReleaseManifest>(json);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    "The legacy release manifest is invalid JSON.", exception);
            }

            if (manifest == null ||
                !InstallerPayloadArchive.IsCanonicalVersion(manifest.version) ||
                !PayloadReleasePolicy.IsTrustedPayloadUrl(manifest.payload_url) ||
                !PayloadReleasePolicy.IsSha256(manifest.payload_sha256) ||
                !PayloadReleasePolicy.IsTrustedInstallerUrl(manifest.installer_url) ||
                !PayloadReleasePolicy.IsSha256(manifest.installer_sha256))
                throw new InvalidDataException(
                    "The legacy release manifest is invalid.");

            return new VerifiedReleaseEnvelope
            {
                Channel = RequiredChannel,
                Version = manifest.version.Trim(),
                PayloadUrl = manifest.payload_url,
                PayloadSha256 = manifest.payload_sha256.Trim(),
                InstallerUrl = manifest.installer_url,
                InstallerSha256 = manifest.installer_sha256,
                Changelog = manifest.changelog,
                ChangelogEnglish = manifest.changelog_en,
                EnvelopeJson = json,
                IsLegacyDebugEnvelope = true,
                Inventory = Array.Empty<ReleasePayloadInventoryEntry>()
            };
        }

        /// <summary>
        /// JSON shape of a signed envelope. Property names match the snake_case keys, and an absent
        /// envelope_schema_version reads as 0.
        /// </summary>
        sealed class ReleaseEnvelopeWire
        {
            public int envelope_schema_version { get; set; }
            public string signature_algorithm { get; set; }
            public string signed_payload_base64 { get; set; }
            public string signature_base64 { get; set; }
            public string signer_certificate_base64 { get; set; }
            public string[] certificate_chain_base64 { get; set; }
        }

        /// <summary>
        /// JSON shape of the unsigned legacy manifest read by ParseLegacyManifest.
        /// </summary>
        sealed class LegacyReleaseManifest
        {
            public string version { get; set; }
            public string payload_url { get; set; }
            public string payload_sha256 { get; set; }
            public string installer_url { get; set; }
            public string installer_sha256 { get; set; }
            public string changelog { get; set; }
            public string changelog_en { get; set; }
        }
    }
}
