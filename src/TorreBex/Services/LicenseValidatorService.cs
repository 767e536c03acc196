/*
 * Checks a license key against the portal by POSTing the key and a hashed machine identifier as
 * JSON, and turns every outcome into a LicenseValidationResult instead of throwing. ServerUrl
 * rewrites the scheme and host of each portal URL from the GARVORO_SERVER_URL environment variable
 * before use. All requests go through one static HttpClient that does not follow redirects and
 * gives up after 20 seconds. GetMachineId supplies the identifier and falls back to fixed text
 * when the registry cannot be read.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using TorreBex.Models;

namespace TorreBex.Services
{
    public class LicenseValidatorService
    {
        /// <summary>
        /// Computed on each read, so a change to the environment variable is seen by later reads.
        /// </summary>
        internal static string PortalBaseUrl => ServerUrl("https://portal.example");

        /// <summary>
        /// One client is shared by every call; with redirects off, a 3xx response comes back as is
        /// and its body is parsed like any other.
        /// </summary>
        internal static readonly HttpClient SharedClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// GARVORO_SERVER_URL (ví dụ http://127.0.0.1:8765), khi được đặt, thay scheme và host
        /// của mọi URL máy chủ GARVORO; path giữ nguyên.
        /// </summary>
        internal static string ServerUrl(string url)
        {
            var server = Environment.GetEnvironmentVariable("GARVORO_SERVER_URL");
            if (string.IsNullOrWhiteSpace(server))
                return url;
            return new Uri(server).GetLeftPart(UriPartial.Authority) +
                url.Substring(new Uri(url).GetLeftPart(UriPartial.Authority).Length);
        }

        public async Task<LicenseValidationResult> ValidateAsync(string licenseKey, CancellationToken ct = default)
        {
            try
            {
                string ValidateEndpoint = ServerUrl("https://portal.example/installer/validate");

                var body = new
                {
                    licenseKey = licenseKey,
                    machineId = GetMachineId()
                };

                var serializer = new JavaScriptSerializer();
                var json = serializer.Serialize(body);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // The status code is not examined; the body is deserialized whatever it is, and
                // text that is not valid JSON throws into the general catch below.
                using (var response = await SharedClient.PostAsync(ValidateEndpoint, content, ct))
                {
                    string responseJson = await response.Content.ReadAsStringAsync();
                    var result = serializer.Deserialize<LicenseValidationResult>(responseJson);
                    // Deserialization can yield null, for example for the JSON text null, and that
                    // case is reported as an invalid server response rather than returned.
                    if (result == null)
                    {
                        result = new LicenseValidationResult();
                        result.valid = false;
                        result.error = "Phản hồi không hợp lệ từ server.";
                    }

                    return result;
                }
            }
            catch (TaskCanceledException)
            {
                // Reached both when the 20-second client timeout elapses and when ct is cancelled,
                // so a caller's own cancellation also reports the timeout message.
                var result = new LicenseValidationResult();
                result.valid = false;
                result.error = "Hết thời gian kết nối. Kiểm tra mạng và thử lại.";
                return result;
            }
            catch (HttpRequestException ex)
            {
                var result = new LicenseValidationResult();
                result.valid = false;
                result.error = "Lỗi kết nối: " + ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                var result = new LicenseValidationResult();
                result.valid = false;
                result.error = "Lỗi: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Hashes the Windows MachineGuid value with SHA-256, or the computer name when the key or
        /// value is missing or not a string, and returns "sha256:" plus 16 hex characters; any
        /// exception yields "unknown".
        /// </summary>
        private static string GetMachineId()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string raw = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                        // BitConverter gives pairs such as 3F-A0; removing the dashes and
                        // lowercasing gives 3fa0..., and Substring(0, 16) keeps the first 16 of
                        // the 64 characters, which is 8 of the 32 hash bytes.
                        return "sha256:" + BitConverter.ToString(hash).Replace("-", "").ToLower().Substring(0, 16);
                    }
                }
            }
            catch
            {
                return "unknown";
            }
        }
    }
}
