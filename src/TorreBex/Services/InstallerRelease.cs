/*
 * One parsed release row: canonical version, status text and optional release date.
 */
using System;

namespace TorreBex.Services
{
    internal sealed class InstallerRelease
    {
        public string Version { get; set; }
        public string Status { get; set; }
        public DateTime? ReleasedAt { get; set; }
    }
}
