/*
 * Immutable snapshot of the current sign-in state, built only through the two factory methods. A
 * signed-in instance carries the token, its expiry, the contact names and the store it came from.
 * A signed-out one sets only Source, to "None".
 */
using System;

namespace TorreBex.Services
{
    internal sealed class AccountIdentity
    {
        public bool IsSignedIn { get; private set; }
        public string Email { get; private set; }
        public string DisplayName { get; private set; }
        public string Jwt { get; private set; }
        public DateTime ExpiresAt { get; private set; }
        public string Source { get; private set; }

        internal static AccountIdentity SignedIn(string jwt, DateTime expiresAt, string email, string displayName, string source)
        {
            return new AccountIdentity
            {
                IsSignedIn = true,
                Jwt = jwt,
                ExpiresAt = expiresAt,
                Email = email,
                DisplayName = displayName,
                Source = source
            };
        }

        internal static AccountIdentity SignedOut()
        {
            return new AccountIdentity { IsSignedIn = false, Source = "None" };
        }
    }
}
