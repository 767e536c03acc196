/*
 * Encrypts and decrypts strings with Windows DPAPI in the current-user scope and exchanges them as
 * Base64 text. Protect always uses entropy hashed from a fixed constant. TryUnprotect tries that
 * entropy first and, only on a cryptographic failure, retries with entropy hashed from the machine
 * and user names. TryUnprotect reports failure by returning false rather than throwing, which the
 * token reader relies on.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TorreBex.Services
{
    /// <summary>
    /// DPAPI helpers for installer-side token sync (CurrentUser, must match Revit Add-In).
    /// </summary>
    internal static class InstallerDpapi
    {
        /// <summary>
        /// This constant is hashed with SHA-256 before use, so the entropy passed to DPAPI is
        /// always 32 bytes.
        /// </summary>
        private const string EntropyV2 = "GARVORO-LDP-ENTROPY-V2-FIXED";

        public static string Protect(string plainText)
        {
            if (plainText == null)
            {
                throw new ArgumentNullException("plainText");
            }

            // The UTF-8 encoding here must match the decoding in TryUnprotect.
            byte[] data = Encoding.UTF8.GetBytes(plainText);
            byte[] protectedBytes = ProtectedData.Protect(
                data,
                DeriveEntropyV2(),
                DataProtectionScope.CurrentUser);

            // Base64 keeps the protected bytes storable as text, matching the ReadAllText call in
            // the token reader.
            return Convert.ToBase64String(protectedBytes);
        }

        public static bool TryUnprotect(string protectedBase64, out string plainText)
        {
            plainText = null;
            if (string.IsNullOrWhiteSpace(protectedBase64))
            {
                return false;
            }

            // Text with this prefix is rejected outright, with no Base64 or DPAPI attempt.
            if (protectedBase64.StartsWith("XOR:", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                // Invalid Base64 throws a FormatException, which the outer catch turns into false.
                byte[] protectedBytes = Convert.FromBase64String(protectedBase64);
                byte[] unprotected;
                // Only a CryptographicException triggers the second attempt. If the second attempt
                // also fails, its exception reaches the outer catch.
                try
                {
                    // Try V2 first
                    unprotected = ProtectedData.Unprotect(protectedBytes, DeriveEntropyV2(), DataProtectionScope.CurrentUser);
                }
                catch (CryptographicException)
                {
                    // Fallback to V1/Legacy if V2 fails
                    unprotected = ProtectedData.Unprotect(protectedBytes, DeriveEntropyV1Legacy(), DataProtectionScope.CurrentUser);
                }
                
                plainText = Encoding.UTF8.GetString(unprotected);
                // Data that decrypts to an empty string still returns false.
                return !string.IsNullOrEmpty(plainText);
            }
            catch
            {
                plainText = null;
                return false;
            }
        }

        private static byte[] DeriveEntropyV2()
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(EntropyV2));
            }
        }

        /// <summary>
        /// The result changes whenever the machine or user name differs, so this fallback succeeds
        /// only when both names match the ones in effect when the data was protected.
        /// </summary>
        private static byte[] DeriveEntropyV1Legacy()
        {
            string seed = "GARVORO-" + Environment.MachineName + "-" + Environment.UserName;
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            }
        }
    }
}
