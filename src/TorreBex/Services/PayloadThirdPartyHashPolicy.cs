using System;
using System.Collections.Generic;
using System.IO;

namespace TorreBex.Services
{
    /// <summary>
    ///     Hash lock for third-party assemblies shipped in the payload
    ///     (file name -> lower-case SHA-256). Like the trusted publisher list,
    ///     it is fixed at release build time; while it is empty nothing is
    ///     enforced.
    /// </summary>
    internal static class PayloadThirdPartyHashPolicy
    {
        private static readonly Dictionary<string, string> LockedSha256 =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static void VerifyFileOrThrow(string path)
        {
            if (LockedSha256.Count == 0)
                return;

            string name = Path.GetFileName(path);
            string expected;
            if (!LockedSha256.TryGetValue(name, out expected))
                throw new InvalidDataException(
                    "The third-party payload assembly " + name + " is not in the hash lock.");
            if (!string.Equals(PayloadReleasePolicy.ComputeSha256(path), expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The third-party payload assembly " + name + " does not match its locked SHA-256.");
        }
    }
}
