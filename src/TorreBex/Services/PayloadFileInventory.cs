/*
 * Records and checks a flat list of payload files by byte size only, with no content hashes. Write
 * stores a header line and one "path|size" line per item, in ordinal path order, as UTF-8 without
 * BOM. TryRead parses that file back and returns null for anything absent, oversized, malformed or
 * unreadable. VerifyDirectoryOrThrow then confirms that each listed file exists under a root with
 * exactly the recorded size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TorreBex.Services
{
    /// <summary>
    ///     Detects a same-version payload tree that is incomplete after a
    ///     hostile interruption, without depending on release hash metadata.
    /// </summary>
    internal sealed class PayloadFileInventory
    {
        internal const string FileName = "GarvoRo_payload_files.txt";
        const string Header = "GARVORO-PAYLOAD-FILES-V1";
        /// <summary>
        /// Files over 4 MiB, and empty files, are treated by TryRead as having no inventory.
        /// </summary>
        const int MaximumBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Only TryRead fills this, through the private constructor, and it returns null for zero
        /// items, so every instance holds at least one entry.
        /// </summary>
        readonly List<PayloadFileInventoryItem> _items;

        PayloadFileInventory(List<PayloadFileInventoryItem> items)
        {
            _items = items;
        }

        internal IReadOnlyList<PayloadFileInventoryItem> Items => _items;

        internal static void Write(string directory, IEnumerable<PayloadFileInventoryItem> items)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException(nameof(directory), nameof(directory));

            StringBuilder text = new StringBuilder();
            text.Append(Header).Append('\n');
            // Null items and blank paths are dropped, and ordinal sorting makes the output
            // independent of input order and culture.
            foreach (PayloadFileInventoryItem item in items
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.RelativePath))
                .OrderBy(item => item.RelativePath, StringComparer.Ordinal))
            {
                // Backslashes become '/' and the size is written with invariant digits, so that
                // TryRead's digits-only parse accepts it; e.g. bin\a.dll of 1024 bytes is written
                // as "bin/a.dll|1024".
                text.Append(item.RelativePath.Replace('\\', '/'))
                    .Append('|')
                    .Append(item.Size.ToString(CultureInfo.InvariantCulture))
                    .Append('\n');
            }

            File.WriteAllText(
                Path.Combine(directory, FileName),
                text.ToString(),
                new UTF8Encoding(false));
        }

        internal static PayloadFileInventory TryRead(string directory)
        {
            try
            {
                string path = Path.Combine(directory, FileName);
                if (!File.Exists(path))
                    return null;

                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 || info.Length > MaximumBytes)
                    return null;

                // Splitting on '\n' with empty entries removed tolerates a trailing newline, and
                // trimming '\r' lets CRLF files pass the header check.
                string[] lines = File.ReadAllText(path, new UTF8Encoding(false))
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0 || !string.Equals(
                    lines[0].TrimEnd('\r'),
                    Header,
                    StringComparison.Ordinal))
                    return null;

                List<PayloadFileInventoryItem> items =
                    new List<PayloadFileInventoryItem>(lines.Length);
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i].TrimEnd('\r');
                    if (line.Length == 0)
                        continue;

                    // The last '|' is the separator, so a path may itself contain '|'. A missing
                    // separator, an empty path or an empty size rejects the whole file rather than
                    // only that line.
                    int separator = line.LastIndexOf('|');
                    if (separator <= 0 || separator == line.Length - 1)
                        return null;

                    long size;
                    // NumberStyles.None allows only plain digits, so a sign, a space or a group
                    // separator also rejects the whole file.
                    if (!long.TryParse(
                        line.Substring(separator + 1),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out size))
                        return null;

                    items.Add(new PayloadFileInventoryItem
                    {
                        RelativePath = line.Substring(0, separator),
                        Size = size
                    });
                }

                return items.Count == 0 ? null : new PayloadFileInventory(items);
            }
            catch
            {
                // Any exception while checking, reading or parsing is reported the same way as a
                // missing file.
                return null;
            }
        }

        /// <summary>
        /// Stored '/' separators are mapped to the platform separator before joining with root. The
        /// first missing file, empty file with a non-zero recorded size, or size mismatch throws
        /// InvalidDataException. year is used only in the messages.
        /// </summary>
        internal void VerifyDirectoryOrThrow(string root, string year)
        {
            foreach (PayloadFileInventoryItem item in _items)
            {
                string path = Path.Combine(
                    root,
                    item.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                    throw new InvalidDataException(
                        "The Revit " + year + " payload is missing required file " +
                        item.RelativePath + ".");

                FileInfo info = new FileInfo(path);
                if (info.Length <= 0 && item.Size > 0)
                    throw new InvalidDataException(
                        "The Revit " + year + " payload file " + item.RelativePath +
                        " is empty.");
                if (info.Length != item.Size)
                    throw new InvalidDataException(
                        $"The Revit {year} payload file {item.RelativePath} has size {info.Length}, expected {item.Size}.");
            }
        }
    }

    internal sealed class PayloadFileInventoryItem
    {
        public string RelativePath { get; set; }
        public long Size { get; set; }
    }
}
