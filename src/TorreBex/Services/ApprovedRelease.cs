using System;

namespace TorreBex.Services
{
    /// <summary>Một phiên bản đã được duyệt mà trình cài đặt cho phép chọn.</summary>
    public sealed class ApprovedRelease
    {
        public string Version { get; set; }
        public DateTime PublishedAt { get; set; }
    }
}
