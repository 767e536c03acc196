// Stand-in for the GARVORO servers: the release store (files under ROOT/garvoro-releases),
// the licence check (always refuses), device-code sign-in and the release API over
// ROOT/releases.json. Written from what TorreBex calls; not the real servers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GarvoroServer
{
    public sealed class StandInServer : IDisposable
    {
        private const string ReleasesApi = "/api/v1/products/revit-addin/releases";
        private const string AdminApi = "/api/v1/admin/releases/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        private readonly HashSet<string> _admins;
        private readonly object _gate = new object();
        private readonly Dictionary<string, DeviceCode> _codes = new Dictionary<string, DeviceCode>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly Random _random = new Random();

        public StandInServer(string root, int port, IEnumerable<string> admins)
        {
            _root = Path.GetFullPath(root);
            Port = port;
            _admins = new HashSet<string>(admins ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        public TimeSpan DeviceCodeLifetime { get; set; } = TimeSpan.FromMinutes(10);
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(12);
        public int PollIntervalSeconds { get; set; } = 5;
        /// <summary>A slow connection: the next token request gets no answer for this long, then is dropped.</summary>
        public TimeSpan StallNextTokenRequest { get; set; }

        private string ReleasesFile => Path.Combine(_root, "releases.json");
        private string StoreRoot => Path.Combine(_root, "garvoro-releases");

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true, Name = "GARVORO stand-in" }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                Route(context);
            }
            catch (Exception ex)
            {
                Error(context, 500, "server_error", ex.Message);
            }
        }

        private void Route(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod;
            if (method == "GET" && path.StartsWith("/garvoro-releases/", StringComparison.Ordinal))
                ServeStoreFile(context, path.Substring("/garvoro-releases/".Length));
            else if (method == "POST" && path == "/installer/validate")
                Json(context, 403, new Dictionary<string, object>
                {
                    ["valid"] = false,
                    ["error"] = "Mã bản quyền không hợp lệ: máy chủ thay thế không chấp nhận mã nào. / The stand-in licence server accepts no key."
                });
            else if (method == "POST" && path == "/api/auth/device/code")
                IssueDeviceCode(context);
            else if (path == "/device")
                VerificationPage(context);
            else if (method == "POST" && path == "/api/auth/device/token")
                IssueToken(context);
            else if (method == "GET" && path == ReleasesApi)
                ListReleases(context);
            else if (method == "POST" && path.StartsWith(AdminApi, StringComparison.Ordinal))
                ReleaseAction(context, path.Substring(AdminApi.Length));
            else
                Error(context, 404, "not_found", "No such resource.");
        }

        // ---- Release store ----

        private void ServeStoreFile(HttpListenerContext context, string relative)
        {
            string full = Path.GetFullPath(Path.Combine(StoreRoot, Uri.UnescapeDataString(relative)));
            if (!full.StartsWith(StoreRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
            {
                Error(context, 404, "not_found", "No such release file.");
                return;
            }
            byte[] bytes = File.ReadAllBytes(full);
            context.Response.ContentType = full.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // ---- Device-code sign-in ----

        private void IssueDeviceCode(HttpListenerContext context)
        {
            const string alphabet = "BCDFGHJKLMNPQRSTVWXZ";
            var code = new DeviceCode { Device = Guid.NewGuid().ToString("N"), ExpiresAt = DateTime.UtcNow + DeviceCodeLifetime };
            lock (_gate)
            {
                code.User = new string(Enumerable.Range(0, 8).Select(i => alphabet[_random.Next(alphabet.Length)]).ToArray()).Insert(4, "-");
                _codes[code.Device] = code;
            }
            Json(context, 200, new Dictionary<string, object>
            {
                ["device_code"] = code.Device,
                ["user_code"] = code.User,
                ["verification_uri"] = BaseUrl + "/device?user_code=" + code.User,
                ["interval"] = PollIntervalSeconds,
                ["expires_in"] = (int)DeviceCodeLifetime.TotalSeconds
            });
        }

        /// <summary>GET shows the code; POST confirms it for an e-mail address (and a name).</summary>
        private void VerificationPage(HttpListenerContext context)
        {
            var query = context.Request.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(ReadBody(context))
                : context.Request.QueryString;
            string userCode = query["user_code"] ?? string.Empty;
            string email = query["email"];
            string message;
            lock (_gate)
            {
                DeviceCode code = _codes.Values.FirstOrDefault(c => c.User == userCode && c.ExpiresAt > DateTime.UtcNow);
                if (code == null)
                    message = "Mã không hợp lệ hoặc đã hết hạn. / The code is unknown or expired.";
                else if (context.Request.HttpMethod != "POST")
                    message = null;
                else if (string.IsNullOrWhiteSpace(email))
                    message = "Hãy nhập e-mail. / Enter an e-mail address.";
                else
                {
                    code.Email = email.Trim();
                    code.Name = string.IsNullOrWhiteSpace(query["name"]) ? code.Email : query["name"].Trim();
                    message = "Đã xác nhận, quay lại TorreBex. / Confirmed, return to TorreBex.";
                }
            }

            string shownCode = HttpUtility.HtmlEncode(userCode);
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>GARVORO</title></head><body>" +
                "<h1>GARVORO — xác nhận thiết bị / confirm device</h1><p><b>" + shownCode + "</b></p>" +
                (message != null ? "<p>" + HttpUtility.HtmlEncode(message) + "</p>" :
                    "<form method=\"post\" action=\"/device\"><input type=\"hidden\" name=\"user_code\" value=\"" + shownCode + "\">" +
                    "<label>E-mail <input name=\"email\" type=\"email\"></label> <label>Tên / Name <input name=\"name\"></label> " +
                    "<button type=\"submit\">Xác nhận / Confirm</button></form>") +
                "</body></html>";
            Write(context, 200, "text/html; charset=utf-8", html);
        }

        private void IssueToken(HttpListenerContext context)
        {
            string deviceCode = GetString(ReadJson(context), "device_code");
            TimeSpan stall;
            lock (_gate)
            {
                stall = StallNextTokenRequest;
                StallNextTokenRequest = TimeSpan.Zero;
            }
            if (stall > TimeSpan.Zero)
            {
                Thread.Sleep(stall);
                context.Response.Abort();
                return;
            }
            Dictionary<string, object> answer;
            lock (_gate)
            {
                DeviceCode code;
                if (deviceCode == null || !_codes.TryGetValue(deviceCode, out code))
                    answer = new Dictionary<string, object> { ["error"] = "invalid_grant" };
                else if (code.ExpiresAt <= DateTime.UtcNow)
                {
                    _codes.Remove(deviceCode);
                    answer = new Dictionary<string, object> { ["error"] = "expired_token" };
                }
                else if (code.Email == null)
                    answer = new Dictionary<string, object> { ["error"] = "authorization_pending" };
                else
                {
                    _codes.Remove(deviceCode);
                    var session = new Session { Email = code.Email, Name = code.Name, ExpiresAt = DateTime.UtcNow + TokenLifetime };
                    string token = "stand-in." + Guid.NewGuid().ToString("N");
                    _sessions[token] = session;
                    answer = new Dictionary<string, object>
                    {
                        ["token"] = token,
                        ["expiresAt"] = session.ExpiresAt.ToString("o"),
                        ["user"] = new Dictionary<string, object> { ["email"] = session.Email, ["name"] = session.Name }
                    };
                }
            }
            Json(context, answer.ContainsKey("error") ? 400 : 200, answer);
        }

        // ---- Release API over ROOT/releases.json ----

        private Session Authorize(HttpListenerContext context, bool requireAdmin)
        {
            string header = context.Request.Headers["Authorization"] ?? string.Empty;
            Session session;
            lock (_gate)
            {
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal) ||
                    !_sessions.TryGetValue(header.Substring(7).Trim(), out session) || session.ExpiresAt <= DateTime.UtcNow)
                {
                    Error(context, 401, "unauthorized", "Sign in again.");
                    return null;
                }
            }
            if (requireAdmin && !_admins.Contains(session.Email))
            {
                Error(context, 403, "forbidden", "Release administration needs an admin account.");
                return null;
            }
            return session;
        }

        private void ListReleases(HttpListenerContext context)
        {
            string status = context.Request.QueryString["status"] ?? "approved";
            if (Authorize(context, status == "pending") == null) return;
            int limit;
            if (!int.TryParse(context.Request.QueryString["limit"], out limit) || limit <= 0) limit = int.MaxValue;
            lock (_gate)
            {
                var releases = LoadReleases()
                    .Where(r => GetString(r, "status") == status)
                    .OrderByDescending(r => new Version(GetString(r, "version")))
                    .Take(limit)
                    .ToArray();
                Json(context, 200, new Dictionary<string, object> { ["releases"] = releases });
            }
        }

        private void ReleaseAction(HttpListenerContext context, string action)
        {
            if (Authorize(context, true) == null) return;
            var body = ReadJson(context);
            string version = GetString(body, "version");
            bool force = body != null && body.ContainsKey("force") && body["force"] is bool && (bool)body["force"];
            lock (_gate)
            {
                var releases = LoadReleases();
                var release = releases.FirstOrDefault(r => GetString(r, "version") == version);
                string wanted = action == "revoke" ? "approved" : "pending";
                if (release == null || GetString(release, "status") != wanted)
                {
                    Error(context, 404, "not_found", "No " + wanted + " release v" + version + ".");
                    return;
                }

                string staged = Path.Combine(StoreRoot, "staging", "v" + version);
                if (action == "promote")
                {
                    string current = releases.Where(r => GetString(r, "status") == "approved")
                        .Select(r => GetString(r, "version")).OrderByDescending(v => new Version(v)).FirstOrDefault();
                    if (!force && current != null && new Version(version) <= new Version(current))
                    {
                        Error(context, 409, "version_not_newer",
                            "v" + version + " is not newer than the public version.", current);
                        return;
                    }
                    string latest = Path.Combine(StoreRoot, "latest");
                    Directory.CreateDirectory(latest);
                    foreach (string file in Directory.GetFiles(staged))
                        File.Copy(file, Path.Combine(latest, Path.GetFileName(file)), true);
                    release["status"] = "approved";
                    release["releasedAt"] = DateTime.UtcNow.ToString("o");
                }
                else if (action == "revoke")
                    release["status"] = "revoked";
                else if (action == "discard-staging")
                {
                    releases.Remove(release);
                    if (Directory.Exists(staged)) Directory.Delete(staged, true);
                }
                else
                {
                    Error(context, 404, "not_found", "No such release action.");
                    return;
                }
                File.WriteAllText(ReleasesFile, _json.Serialize(new Dictionary<string, object> { ["releases"] = releases }));
                Json(context, 200, new Dictionary<string, object> { ["version"] = version, ["status"] = GetString(release, "status") ?? "discarded" });
            }
        }

        private List<Dictionary<string, object>> LoadReleases()
        {
            if (!File.Exists(ReleasesFile)) return new List<Dictionary<string, object>>();
            var root = _json.DeserializeObject(File.ReadAllText(ReleasesFile)) as Dictionary<string, object>;
            return ((root?["releases"] as object[]) ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
        }

        // ---- HTTP helpers ----

        private static string ReadBody(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private Dictionary<string, object> ReadJson(HttpListenerContext context)
        {
            try { return _json.DeserializeObject(ReadBody(context)) as Dictionary<string, object>; }
            catch { return null; }
        }

        private static string GetString(IDictionary<string, object> source, string name)
        {
            object value;
            return source != null && source.TryGetValue(name, out value) && value != null ? Convert.ToString(value) : null;
        }

        private void Error(HttpListenerContext context, int status, string code, string message, string currentPublicVersion = null)
        {
            var error = new Dictionary<string, object> { ["code"] = code, ["message"] = message };
            if (currentPublicVersion != null) error["currentPublicVersion"] = currentPublicVersion;
            Json(context, status, new Dictionary<string, object> { ["error"] = error });
        }

        private void Json(HttpListenerContext context, int status, object body)
        {
            Write(context, status, "application/json; charset=utf-8", _json.Serialize(body));
        }

        private static void Write(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private sealed class DeviceCode
        {
            public string Device;
            public string User;
            public DateTime ExpiresAt;
            public string Email;
            public string Name;
        }

        private sealed class Session
        {
            public string Email;
            public string Name;
            public DateTime ExpiresAt;
        }
    }
}
