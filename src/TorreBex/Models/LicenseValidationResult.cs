using System;

namespace TorreBex.Models
{
    /// <summary>
    /// Kết quả validate license từ external license API.
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>
        /// Lower-case names mirror the API's JSON fields; the PascalCase properties below are
        /// read-only aliases of them.
        /// </summary>
        public bool   valid        { get; set; }
        public string download_url { get; set; }
        public string token        { get; set; }
        public string version      { get; set; }
        public string error        { get; set; }

        // Compatibility aliases for current code
        public bool Valid => valid;
        public string DownloadUrl => download_url;
        public string Token => token;
        public string Version => version;
        public string Error => error;
    }
}
