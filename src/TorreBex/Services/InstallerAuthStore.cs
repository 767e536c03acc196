using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace TorreBex.Services
{
    /// <summary>
    /// Phiên đăng nhập của chính trình cài đặt: một tệp dưới LocalApplicationData\GarvoRo,
    /// bảo vệ bằng DPAPI, cùng dạng JSON mà AddInTokenReader đọc (Token, ExpiresAt, User{email,name}).
    /// </summary>
    internal static class InstallerAuthStore
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarvoRo", "installer_auth.json");

        public static bool TryRead(out string jwt, out DateTime expiresAt, out string email, out string displayName)
            => AddInTokenReader.TryRead(FilePath, out jwt, out expiresAt, out email, out displayName);

        public static void Save(string jwt, DateTime expiresAt, string email, string displayName)
        {
            string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["Token"] = jwt,
                ["ExpiresAt"] = expiresAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                ["User"] = new Dictionary<string, object> { ["email"] = email, ["name"] = displayName }
            });
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, InstallerDpapi.Protect(json));
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch
            {
                // Một tệp không xóa được vẫn hết hạn theo ExpiresAt.
            }
        }
    }
}
