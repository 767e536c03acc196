/*
 * Works out the current account from two local token stores, runs device-code sign-in, and calls
 * the release-administration endpoints with the stored bearer token. Every release call goes
 * through SendReleaseRequestAsync. It re-reads Current, attaches the token via
 * CreateAuthorizedRequest, and turns HTTP status, server error payloads, cancellation and network
 * faults into a ReleaseApiResult instead of throwing. List calls then parse the body into
 * InstallerRelease items with canonical four-part versions. Write actions validate and normalize
 * the version before posting a small JSON body. This class keeps no fields, so no identity is
 * cached between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TorreBex.Services
{
    internal sealed class AccountService
    {
        /// <summary>
        /// Relative paths joined to the API base URL. The pending-list request also serves as the
        /// admin-access probe in HasReleaseAdminAccessAsync.
        /// </summary>
        private const string PendingReleasesPath = "/api/v1/products/revit-addin/releases?status=pending";
        private const string ApprovedReleasesPath = "/api/v1/products/revit-addin/releases?status=approved&limit=10";
        private const string PromoteReleasePath = "/api/v1/admin/releases/promote";
        private const string RevokeReleasePath = "/api/v1/admin/releases/revoke";
        private const string DiscardReleasePath = "/api/v1/admin/releases/discard-staging";
        /// <summary>
        /// Product slug sent in every promote, revoke and discard body.
        /// </summary>
        private const string RevitAddinSlug = "revit-addin";

        /// <summary>
        /// Built fresh on each read. The installer's own store wins over the token read from the
        /// Revit add-in, and Source records which one supplied it. When neither yields a token, the
        /// result is signed out.
        /// </summary>
        public AccountIdentity Current
        {
            get
            {
                string jwt;
                DateTime expiresAt;
                string email, displayName;
                if (InstallerAuthStore.TryRead(out jwt, out expiresAt, out email, out displayName))
                    return AccountIdentity.SignedIn(jwt, expiresAt, email, displayName, "Installer");
                if (AddInTokenReader.TryRead(out jwt, out expiresAt, out email, out displayName))
                    return AccountIdentity.SignedIn(jwt, expiresAt, email, displayName, "RevitAddIn");
                return AccountIdentity.SignedOut();
            }
        }

        /// <summary>
        /// First half of device-code sign-in. The returned session must be passed to
        /// CompleteSignInAsync.
        /// </summary>
        public Task<DeviceCodeSession> BeginSignInAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return DeviceLoginService.RequestCodeAsync(cancellationToken);
        }

        /// <summary>
        /// Polls until the device-code flow finishes. It saves the identity only if an email came
        /// back and the expiry, converted to UTC, is still in the future. Otherwise it returns
        /// false and stores nothing.
        /// </summary>
        public async Task<bool> CompleteSignInAsync(DeviceCodeSession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            DeviceLoginResult result = await DeviceLoginService.PollAsync(session, cancellationToken).ConfigureAwait(false);
            if (result == null || string.IsNullOrWhiteSpace(result.Email))
                return false;

            DateTime expiresAt = result.ExpiresAt.ToUniversalTime();
            if (expiresAt <= DateTime.UtcNow)
                return false;

            // The display name falls back to the email when the server sends none, so a blank
            // display name is never saved.
            InstallerAuthStore.Save(
                result.Jwt,
                expiresAt,
                result.Email,
                string.IsNullOrWhiteSpace(result.DisplayName) ? result.Email : result.DisplayName);
            return true;
        }

        /// <summary>
        /// Clears only the installer store. A token still readable through AddInTokenReader would
        /// make Current report signed in again, with Source "RevitAddIn".
        /// </summary>
        public void SignOut()
        {
            InstallerAuthStore.Clear();
        }

        /// <summary>
        /// Treats an OK response to the pending-releases listing as proof of admin rights. Any
        /// other status, a signed-out identity, or any exception (cancellation included) yields
        /// false.
        /// </summary>
        public async Task<bool> HasReleaseAdminAccessAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            AccountIdentity identity = Current;
            if (!identity.IsSignedIn)
                return false;

            try
            {
                using (HttpRequestMessage request = CreateAuthorizedRequest(HttpMethod.Get, PendingReleasesPath, identity.Jwt))
                using (HttpResponseMessage response = await LicenseValidatorService.SharedClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    return response.StatusCode == System.Net.HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shared by every authorized call here. The path is appended to a base URL and passed
        /// through LicenseValidatorService.ServerUrl before the bearer token is attached.
        /// </summary>
        internal static HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path, string jwt)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, new Uri(LicenseValidatorService.ServerUrl("https://api.example" + path)));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            return request;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. For example, (null, "
        /// ", " E1 ", "E2") gives "E1". Returns null when nothing qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return null;
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return null;
        }

        public async Task<ReleaseApiResult<IList<InstallerRelease>>> GetPendingReleasesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // A failed request keeps its status and error fields but carries a null list. A
            // successful body that cannot be parsed gives an empty list instead.
            ReleaseApiResult<string> raw = await SendReleaseRequestAsync(HttpMethod.Get, PendingReleasesPath, null, cancellationToken).ConfigureAwait(false);
            return raw.Convert<IList<InstallerRelease>>(raw.Success ? ParseReleaseList(raw.RawBody) : null);
        }

        public async Task<ReleaseApiResult<IList<InstallerRelease>>> GetApprovedReleasesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same flow as the pending list, but the query asks the server for at most ten
            // approved releases.
            ReleaseApiResult<string> raw = await SendReleaseRequestAsync(HttpMethod.Get, ApprovedReleasesPath, null, cancellationToken).ConfigureAwait(false);
            return raw.Convert<IList<InstallerRelease>>(raw.Success ? ParseReleaseList(raw.RawBody) : null);
        }

        /// <summary>
        /// force is sent for promote even when false. Revoke and discard pass null, so their bodies
        /// omit the key.
        /// </summary>
        public Task<ReleaseApiResult<string>> PromoteAsync(string version, bool force, CancellationToken cancellationToken = default(CancellationToken))
        {
            return PostReleaseActionAsync(PromoteReleasePath, version, force, cancellationToken);
        }

        public Task<ReleaseApiResult<string>> RevokeAsync(string version, CancellationToken cancellationToken = default(CancellationToken))
        {
            return PostReleaseActionAsync(RevokeReleasePath, version, null, cancellationToken);
        }

        public Task<ReleaseApiResult<string>> DiscardStagingAsync(string version, CancellationToken cancellationToken = default(CancellationToken))
        {
            return PostReleaseActionAsync(DiscardReleasePath, version, null, cancellationToken);
        }

        /// <summary>
        /// An invalid version fails locally with status 400 and code invalid_version, before any
        /// sign-in check or network call.
        /// </summary>
        private Task<ReleaseApiResult<string>> PostReleaseActionAsync(string path, string version, bool? force, CancellationToken cancellationToken)
        {
            string canonical;
            if (!TryNormalizeVersion(version, out canonical))
            {
                return Task.FromResult(ReleaseApiResult<string>.Failed(
                    400,
                    "invalid_version",
                    "Phiên bản phải có dạng 4 thành phần, ví dụ 1.2.3.4."));
            }

            Dictionary<string, object> body = new Dictionary<string, object>();
            body["slug"] = RevitAddinSlug;
            body["version"] = canonical;
            if (force.HasValue) body["force"] = force.Value;
            string json = new JavaScriptSerializer().Serialize(body);
            return SendReleaseRequestAsync(HttpMethod.Post, path, json, cancellationToken);
        }

        /// <summary>
        /// Reads Current on every call, so a sign-out or token change between calls takes effect at
        /// once. A signed-out state returns 401 without contacting the server.
        /// </summary>
        private async Task<ReleaseApiResult<string>> SendReleaseRequestAsync(HttpMethod method, string path, string jsonBody, CancellationToken cancellationToken)
        {
            AccountIdentity identity = Current;
            if (!identity.IsSignedIn)
                return ReleaseApiResult<string>.Failed(401, "unauthorized", "Vui lòng đăng nhập lại để quản trị phát hành.");

            try
            {
                using (HttpRequestMessage request = CreateAuthorizedRequest(method, path, identity.Jwt))
                {
                    // GET calls pass null and send no content.
                    if (jsonBody != null)
                        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    using (HttpResponseMessage response = await LicenseValidatorService.SharedClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read before the status check so both the success and error
                        // paths can use it.
                        string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // 200, 201 and 204 count as success. A 204 has no body, so RawBody is
                        // empty and the list parsers return an empty list.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK ||
                            response.StatusCode == System.Net.HttpStatusCode.Created ||
                            response.StatusCode == System.Net.HttpStatusCode.NoContent)
                        {
                            return ReleaseApiResult<string>.Succeeded((int)response.StatusCode, responseBody);
                        }

                        return ParseReleaseError((int)response.StatusCode, responseBody);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This handler sits before the general one so cancellation is reported as code
                // cancelled rather than as a network error.
                return ReleaseApiResult<string>.Failed(0, "cancelled", "Yêu cầu đã được hủy.");
            }
            catch (Exception ex)
            {
                // Status 0 marks failures where no HTTP response was obtained. The exception text
                // is appended to the message.
                return ReleaseApiResult<string>.Failed(0, "network_error", "Không thể kết nối cổng quản trị: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts several error payload shapes: codes and messages at the top level or under an
        /// "error" object, with a plain string "error" as the last-choice code. The TryParseObject
        /// result is not checked, so the lookups run on whatever root it produced.
        /// </summary>
        private static ReleaseApiResult<string> ParseReleaseError(int statusCode, string responseBody)
        {
            IDictionary<string, object> root;
            InstallerJson.TryParseObject(responseBody, out root);
            IDictionary<string, object> error = InstallerJson.GetObject(root, "error");
            string errorCode = FirstNonEmpty(
                InstallerJson.GetString(root, "errorCode"),
                InstallerJson.GetString(root, "code"),
                InstallerJson.GetString(error, "errorCode"),
                InstallerJson.GetString(error, "code"),
                InstallerJson.GetString(root, "error"));
            string message = FirstNonEmpty(
                InstallerJson.GetString(root, "message"),
                InstallerJson.GetString(root, "detail"),
                InstallerJson.GetString(error, "message"),
                InstallerJson.GetString(error, "detail"));
            string current = FirstNonEmpty(
                InstallerJson.GetString(root, "currentPublicVersion"),
                InstallerJson.GetString(error, "currentPublicVersion"));

            // Without a parsed message, the raw body becomes the message, and a blank body gets a
            // generic text, so Message is never blank on this path.
            if (string.IsNullOrWhiteSpace(message))
                message = string.IsNullOrWhiteSpace(responseBody)
                    ? "Yêu cầu quản trị phát hành không thành công."
                    : responseBody;

            // currentPublicVersion is passed through from either level, together with the
            // untouched response body.
            return ReleaseApiResult<string>.Failed(statusCode, errorCode, message, current, responseBody);
        }

        /// <summary>
        /// Accepts a bare array, a single object, or an object that wraps the list under releases,
        /// release, data or result; the first non-null key wins. A top-level object with none of
        /// those keys yields nothing, even if it looks like a release. Blank or malformed JSON
        /// gives an empty list, not an error.
        /// </summary>
        private static IList<InstallerRelease> ParseReleaseList(string json)
        {
            List<InstallerRelease> releases = new List<InstallerRelease>();
            if (string.IsNullOrWhiteSpace(json)) return releases;

            object parsed;
            try { parsed = new JavaScriptSerializer().DeserializeObject(json); }
            catch { return releases; }

            object items = parsed;
            IDictionary<string, object> root = parsed as IDictionary<string, object>;
            if (root != null)
                items = InstallerJson.GetValue(root, "releases") ??
                        InstallerJson.GetValue(root, "release") ??
                        InstallerJson.GetValue(root, "data") ??
                        InstallerJson.GetValue(root, "result");

            if (items == null) return releases;
            IEnumerable collection = items as IEnumerable;
            // A lone object is treated as a one-item list. A string is enumerable, but it is
            // rejected next so its characters are not walked as items.
            if (items is IDictionary<string, object>)
                collection = new[] { items };
            if (collection == null || items is string) return releases;

            foreach (object raw in collection)
            {
                IDictionary<string, object> item = raw as IDictionary<string, object>;
                string canonical;
                // Entries that are not objects, or lack a valid four-part version, are skipped
                // without error.
                if (item == null ||
                    !TryNormalizeVersion(InstallerJson.GetString(item, "version"), out canonical)) continue;

                DateTime releasedAt;
                // The first date field that parses wins, in this order. If none parses, ReleasedAt
                // stays null.
                bool hasDate = TryFirstDate(item, out releasedAt, "releasedAt", "approvedAt", "promotedAt", "publishedAt", "createdAt", "updatedAt");
                releases.Add(new InstallerRelease
                {
                    Version = canonical,
                    Status = InstallerJson.GetString(item, "status") ?? string.Empty,
                    ReleasedAt = hasDate ? (DateTime?)releasedAt : null
                });
            }
            return releases;
        }

        private static bool TryNormalizeVersion(string value, out string canonical)
        {
            canonical = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            string trimmed = value.Trim();
            if (trimmed.StartsWith("v", StringComparison.OrdinalIgnoreCase)) trimmed = trimmed.Substring(1);
            Version parsed;
            if (!Version.TryParse(trimmed, out parsed) ||
                parsed.Major < 0 || parsed.Minor < 0 || parsed.Build < 0 || parsed.Revision < 0)
                return false;
            // ToString(4) writes all four numbers without leading zeros, giving the form sent to
            // the server and stored in InstallerRelease.
            canonical = parsed.ToString(4);
            return true;
        }

        /// <summary>
        /// Tries each name in order and stops at the first that yields a UTC date. The out value is
        /// DateTime.MinValue when none do.
        /// </summary>
        private static bool TryFirstDate(IDictionary<string, object> source, out DateTime value, params string[] names)
        {
            foreach (string name in names)
            {
                if (InstallerJson.TryGetUtcDate(source, name, out value)) return true;
            }
            value = DateTime.MinValue;
            return false;
        }
    }
}
