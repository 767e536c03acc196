namespace TorreBex.Models
{
    /// <summary>Kết quả xử lý theo từng dòng để UI log chính xác thành công/lỗi.</summary>
    public class AddinOperationResult
    {
        public InstalledAddin Item { get; set; }
        public bool Ok { get; set; }
        /// <summary>
        /// Both languages are kept per row so the log can show either one.
        /// </summary>
        public string MessageVi { get; set; }
        public string MessageEn { get; set; }
        public long FreedBytes { get; set; }
    }
}
