/*
 * Reads a DPAPI-protected JSON token file from the current user's local application data folder
 * and returns its token, UTC expiry, email and display name only when they are usable. The file
 * text is decrypted by InstallerDpapi, parsed by InstallerJson into a dictionary, and then read
 * through case-insensitive lookups of Token, ExpiresAt and a nested User object. A missing file, a
 * failed step or an exception gives false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorreBex.Services
{
    internal static class AddInTokenReader
    {
        private static readonly string TokenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarvoRo", "RevitAddin", "auth_token.json");

        public static bool TryRead(out string jwt, out DateTime expiresAt, out string email, out string displayName)
            => TryRead(TokenFilePath, out jwt, out expiresAt, out email, out displayName);

        /// <summary>
        /// Reads from the given path, which the public overload fills with the fixed per-user file
        /// location.
        /// </summary>
        internal static bool TryRead(string tokenFilePath, out string jwt, out DateTime expiresAt, out string email, out string displayName)
        {
            jwt = null;
            expiresAt = DateTime.MinValue;
            email = null;
            displayName = null;

            try
            {
                if (!File.Exists(tokenFilePath))
                {
                    return false;
                }

                string protectedText = File.ReadAllText(tokenFilePath);
                string json;
                if (!InstallerDpapi.TryUnprotect(protectedText, out json))
                {
                    return false;
                }

                IDictionary<string, object> root;
                if (!InstallerJson.TryParseObject(json, out root))
                {
                    return false;
                }

                jwt = InstallerJson.GetString(root, "Token");
                // A missing or unparseable expiry ends the read here, before the email and name
                // are looked up.
                if (!InstallerJson.TryGetUtcDate(root, "ExpiresAt", out expiresAt))
                {
                    return false;
                }

                IDictionary<string, object> user = InstallerJson.GetObject(root, "User");
                email = InstallerJson.GetString(user, "email");
                displayName = InstallerJson.GetString(user, "name");

                // The token and email must be non-blank and the expiry strictly later than the
                // current UTC time, so an expiry equal to now counts as expired. Only jwt is
                // cleared on this path, so expiresAt, email and displayName keep the values
                // already read.
                if (string.IsNullOrWhiteSpace(jwt) || string.IsNullOrWhiteSpace(email) || expiresAt <= DateTime.UtcNow)
                {
                    jwt = null;
                    return false;
                }

                // A blank name falls back to the email, so a true result always gives a non-blank
                // displayName.
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = email;
                }

                return true;
            }
            catch
            {
                // Any exception, such as an unreadable file, resets all four outputs.
                jwt = null;
                expiresAt = DateTime.MinValue;
                email = null;
                displayName = null;
                return false;
            }
        }
    }
}
