using System.Collections.Generic;

namespace TorreBex.Models
{
    /// <summary>
    /// Kết quả kiểm tra điều kiện tiên quyết
    /// </summary>
    public class PrerequisiteResult
    {
        public bool Passed { get; set; }
        /// <summary>
        /// Warnings are non-fatal; adding one leaves Passed unchanged.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public string DiskSpaceStatus { get; set; }
    }
}
