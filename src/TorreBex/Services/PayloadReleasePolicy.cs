/*
 * Decides whether a URL is one of the release-store URLs that UpdateChannelService builds, and
 * hashes files for the download check. A URL passes if it equals the stable URL exactly, or if it
 * matches the beta URL shape with a canonical four-part version where the probe version sits.
 * ComputeSha256 yields the lower-case hex string that DownloadAsync compares.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace TorreBex.Services
{
    /// <summary>
    ///     Which release URLs the installer trusts: only the files that
    ///     UpdateChannelService names in the release store (latest/ and
    ///     staging/v{canonical version}/).
    /// </summary>
    internal static class PayloadReleasePolicy
    {
        /// <summary>
        /// A placeholder version passed to the URL builders so its position in the built URL can be
        /// located.
        /// </summary>
        const string VersionProbe = "0.0.0.0";

        internal static bool IsTrustedPayloadUrl(string url) =>
            IsTrustedReleaseUrl(url, UpdateChannelService.PayloadUrlFor);

        internal static bool IsTrustedInstallerUrl(string url) =>
            IsTrustedReleaseUrl(url, UpdateChannelService.InstallerUrlFor);

        /// <summary>
        /// True only for exactly 64 hex digits after trimming; null gives false.
        /// </summary>
        internal static bool IsSha256(string value)
        {
            string trimmed = value?.Trim();
            return trimmed != null && trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Returns 64 lower-case hex characters with BitConverter's dashes removed.
        /// </summary>
        internal static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
        }

        static bool IsTrustedReleaseUrl(string url, Func<UpdateChannel, string, string> urlFor)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            // The stable URL built for the probe is compared as a whole.
            if (string.Equals(url, urlFor(UpdateChannel.Stable, VersionProbe), StringComparison.Ordinal))
                return true;

            string probe = urlFor(UpdateChannel.Beta, VersionProbe);
            int at = probe.IndexOf(VersionProbe, StringComparison.Ordinal);
            string prefix = probe.Substring(0, at);
            string suffix = probe.Substring(at + VersionProbe.Length);
            // The length check guarantees a non-empty version between prefix and suffix.
            if (url.Length <= prefix.Length + suffix.Length ||
                !url.StartsWith(prefix, StringComparison.Ordinal) ||
                !url.EndsWith(suffix, StringComparison.Ordinal))
                return false;

            string version = url.Substring(prefix.Length, url.Length - prefix.Length - suffix.Length);
            return InstallerPayloadArchive.IsCanonicalVersion(version);
        }
    }
}
