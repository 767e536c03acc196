using System;
using System.IO;
using TorreBex.Models;

namespace TorreBex.Services
{
    /// <summary>
    /// Dịch vụ kiểm tra phiên bản Revit và điều kiện cần thiết.
    /// </summary>
    public class VersionCheckerService
    {
        // Yêu cầu tối thiểu cho Setup + Revit only.
        private const long MinimumFreeSpaceMB = 100;

        /// <summary>
        /// Kiểm tra tất cả điều kiện tiên quyết
        /// </summary>
        public PrerequisiteResult Check()
        {
            var result = new PrerequisiteResult { Passed = true };

            // --- Kiểm tra dung lượng ổ đĩa ---
            try
            {
                // Measures the drive holding ProgramData, where the machine-wide Revit Addins
                // folders live.
                var drive = new DriveInfo(Path.GetPathRoot(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
                // Integer division rounds down: 104,857,599 free bytes give 99 MB and fail the 100
                // MB minimum.
                var freeMB = drive.AvailableFreeSpace / (1024 * 1024);
                if (freeMB < MinimumFreeSpaceMB)
                {
                    result.Passed = false;
                    result.DiskSpaceStatus = $"Không đủ dung lượng ({freeMB} MB < {MinimumFreeSpaceMB} MB)";
                }
                else
                {
                    result.DiskSpaceStatus = $"{freeMB:N0} MB trống ✓";
                }
            }
            catch (Exception ex)
            {
                // A failed check only warns; Passed stays true.
                result.Warnings.Add($"Không thể kiểm tra dung lượng: {ex.Message}");
                result.DiskSpaceStatus = "Không xác định";
            }

            return result;
        }
    }
}
