/*
 * Appends one timestamped line to a log file under the user's local application data, creating the
 * folder first if needed.
 */
using System;
using System.IO;

namespace TorreBex.Services
{
    internal static class UpdateAgentLog
    {
        internal static void Write(string message)
        {
            // Every failure, such as a locked file or an unavailable folder, is swallowed, so
            // callers can log from any path without their own try block.
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvoRo");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "update-agent.log"),
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine);
            }
            catch
            {
                // Diagnostics must never break update handling.
            }
        }
    }
}
