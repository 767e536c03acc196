using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TorreBex.Services;
using Xunit;

namespace TorreBex.Tests
{
    [Collection("TorreBex")]
    public class AccountTests
    {
        private readonly TestEnvironment _env;

        public AccountTests(TestEnvironment env)
        {
            _env = env;
            env.Reset();
        }

        /// <summary>
        /// The order is fixed. BeginSignInAsync gets a user code, the form post confirms that code
        /// for an e-mail address, and only then does CompleteSignInAsync get a token. Polling
        /// before the post would only see authorization_pending.
        /// </summary>
        private async Task<AccountService> SignInAsync(string email)
        {
            var account = new AccountService();
            var session = await account.BeginSignInAsync();
            Assert.NotNull(session);
            Assert.StartsWith(_env.Server.BaseUrl + "/device", session.VerificationUri);
            using (var browser = new HttpClient())
            {
                var confirm = await browser.PostAsync(_env.Server.BaseUrl + "/device", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["user_code"] = session.UserCode,
                    ["email"] = email,
                    ["name"] = "Tester"
                }));
                confirm.EnsureSuccessStatusCode();
            }
            Assert.True(await account.CompleteSignInAsync(session));
            return account;
        }

        [Fact]
        public async Task DeviceCodeSignInThenSignOut()
        {
            var account = await SignInAsync("user@garvoro.test");

            var current = account.Current;
            Assert.True(current.IsSignedIn);
            Assert.Equal("user@garvoro.test", current.Email);
            Assert.Equal("Installer", current.Source);

            account.SignOut();
            Assert.False(account.Current.IsSignedIn);
        }

        [Fact]
        public async Task TokenRequestThatTimesOutIsAskedAgain()
        {
            _env.Server.StallNextTokenRequest = LicenseValidatorService.SharedClient.Timeout + TimeSpan.FromSeconds(1);

            Assert.True((await SignInAsync("slow@garvoro.test")).Current.IsSignedIn);
        }

        [Fact]
        public async Task UnconfirmedCodeThatExpiresFails()
        {
            // With a two-second lifetime and no confirmation, the polls get authorization_pending
            // until the code expires, then expired_token. CompleteSignInAsync must then return
            // false.
            _env.Server.DeviceCodeLifetime = TimeSpan.FromSeconds(2);
            try
            {
                var account = new AccountService();
                var session = await account.BeginSignInAsync();
                Assert.False(await account.CompleteSignInAsync(session));
                Assert.False(account.Current.IsSignedIn);
            }
            finally
            {
                // The server is shared by the whole collection, so the ten-minute default is put
                // back even when an assertion fails.
                _env.Server.DeviceCodeLifetime = TimeSpan.FromMinutes(10);
            }
        }

        [Fact]
        public void RevitAddInSessionCountsAsSignedInUntilItExpires()
        {
            var tokenFile = TestEnvironment.LocalData("GarvoRo", "RevitAddin", "auth_token.json");
            Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));
            // Builds the same JSON shape that InstallerAuthStore saves (Token, ExpiresAt in
            // round-trip form, User with email and name) and protects it with DPAPI. The file
            // holds only the add-in's session, not the installer's.
            string Session(DateTime expiresAt) => InstallerDpapi.Protect(
                "{\"Token\":\"jwt-from-revit\",\"ExpiresAt\":\"" + expiresAt.ToString("o") +
                "\",\"User\":{\"email\":\"revit@garvoro.test\",\"name\":\"Revit User\"}}");

            File.WriteAllText(tokenFile, Session(DateTime.UtcNow.AddHours(1)));
            var current = new AccountService().Current;
            Assert.True(current.IsSignedIn);
            Assert.Equal("RevitAddIn", current.Source);
            Assert.Equal("revit@garvoro.test", current.Email);

            // The same file with an expiry one minute in the past must no longer count as signed
            // in. A new AccountService is built after each write.
            File.WriteAllText(tokenFile, Session(DateTime.UtcNow.AddMinutes(-1)));
            Assert.False(new AccountService().Current.IsSignedIn);
        }

        private void WriteReleases()
        {
            Directory.CreateDirectory(_env.ServerRoot);
            File.WriteAllText(Path.Combine(_env.ServerRoot, "releases.json"),
                "{\"releases\":[" +
                "{\"version\":\"1.0.0.0\",\"status\":\"approved\",\"releasedAt\":\"2026-01-10T00:00:00Z\"}," +
                "{\"version\":\"1.1.0.0\",\"status\":\"approved\",\"releasedAt\":\"2026-03-10T00:00:00Z\"}," +
                "{\"version\":\"1.0.5.0\",\"status\":\"pending\"}," +
                "{\"version\":\"1.2.0.0\",\"status\":\"pending\"}]}");
            _env.PublishRelease("staging/v1.2.0.0", "1.2.0.0", new[] { "2024" });
            _env.PublishRelease("staging/v1.0.5.0", "1.0.5.0", new[] { "2024" });
        }

        [Fact]
        public async Task ReleaseAdminSeesPendingAndPromotesRevokesDiscards()
        {
            WriteReleases();
            var account = await SignInAsync(TestEnvironment.AdminEmail);

            Assert.True(await account.HasReleaseAdminAccessAsync());
            var pending = await account.GetPendingReleasesAsync();
            Assert.Equal(new[] { "1.2.0.0", "1.0.5.0" }, pending.Value.Select(r => r.Version));

            var refused = await account.PromoteAsync("1.0.5.0", false);
            Assert.False(refused.Success);
            Assert.Equal("version_not_newer", refused.ErrorCode);
            Assert.Equal("1.1.0.0", refused.CurrentPublicVersion);

            Assert.True((await account.PromoteAsync("1.2.0.0", false)).Success);
            // Promoting copies the staged files into latest, so the stable channel now reports
            // 1.2.0.0.
            Assert.Equal("1.2.0.0", (await InstallerPayloadArchive.GetReleaseAsync(UpdateChannel.Stable, null, default)).Version);

            Assert.True((await account.RevokeAsync("1.0.0.0")).Success);
            var approved = await account.GetApprovedReleasesAsync();
            Assert.Equal(new[] { "1.2.0.0", "1.1.0.0" }, approved.Value.Select(r => r.Version));
            Assert.Equal(new DateTime(2026, 3, 10), approved.Value[1].ReleasedAt);

            Assert.True((await account.DiscardStagingAsync("1.0.5.0")).Success);
            Assert.Empty((await account.GetPendingReleasesAsync()).Value);
            Assert.False(Directory.Exists(Path.Combine(_env.ReleaseStore, "staging", "v1.0.5.0")));

            var invalid = await account.PromoteAsync("1.2", false);
            Assert.Equal(400, invalid.StatusCode);
            Assert.Equal("invalid_version", invalid.ErrorCode);
        }

        [Fact]
        public async Task OthersGetApprovedReleasesButNoPendingOnes()
        {
            WriteReleases();
            Assert.Equal(401, (await new AccountService().GetApprovedReleasesAsync()).StatusCode);

            var account = await SignInAsync("user@garvoro.test");

            Assert.False(await account.HasReleaseAdminAccessAsync());
            Assert.Equal(403, (await account.GetPendingReleasesAsync()).StatusCode);
            // The admin check comes before force is read, so a non-admin account is refused with
            // 403 even with force set.
            Assert.Equal(403, (await account.PromoteAsync("1.2.0.0", true)).StatusCode);
            Assert.Equal(2, (await account.GetApprovedReleasesAsync()).Value.Count);
        }
    }
}
