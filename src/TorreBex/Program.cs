/*
 * Entry point that picks a mode from command-line switches, matched case-insensitively anywhere in
 * args. --watchdog runs StartupUpdateService.RunWatchdog. --background-update or
 * --open-update-agent runs a BackgroundUpdateHost, guarded by a named mutex in the Local namespace
 * so only one agent runs per session. Otherwise it records --uninstall for App and runs the WPF
 * application. Any exception that escapes these paths is shown in a message box listing up to five
 * nested exceptions with four stack lines each.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using TorreBex.Services;

namespace TorreBex
{
    public class Program
    {
        private const string AgentInstanceMutexName = "Local\\GarvoRo.RevitAddin.UpdateAgent.v1";

        /// <summary>
        /// Set only on the interactive path before App runs, and read by App.OnStartup after the
        /// main window is shown.
        /// </summary>
        internal static bool IsWindowsUninstallRequested { get; private set; }

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Comparing args?.Any(...) with true makes a null args array count as no switches.
                bool backgroundUpdateRequested = args?.Any(arg =>
                    string.Equals(arg, "--background-update", StringComparison.OrdinalIgnoreCase)) == true;
                bool openUpdateAgentRequested = args?.Any(arg =>
                    string.Equals(arg, "--open-update-agent", StringComparison.OrdinalIgnoreCase)) == true;
                bool watchdogRequested = args?.Any(arg =>
                    string.Equals(arg, "--watchdog", StringComparison.OrdinalIgnoreCase)) == true;
                bool uninstallRequested = args?.Any(arg =>
                    string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase)) == true;

                // Watchdog takes priority over every other switch, and the update switches take
                // priority over --uninstall, which those paths ignore.
                if (watchdogRequested)
                {
                    StartupUpdateService.RunWatchdog();
                }
                else if (backgroundUpdateRequested || openUpdateAgentRequested)
                {
                    // Only a plain --background-update launch waits, up to 20000 ms, for a running
                    // agent to release the mutex. If --open-update-agent is present, alone or with
                    // it, the wait is 0 and the launch gives up at once when another agent holds
                    // the mutex.
                    bool isFreshLaunch = backgroundUpdateRequested && !openUpdateAgentRequested;
                    int waitMilliseconds = isFreshLaunch ? 20_000 : 0;

                    // If the mutex is not acquired, the process returns without doing anything,
                    // which leaves the running agent in place.
                    if (!TryAcquireAgentInstance(out var instanceLock, waitMilliseconds))
                        return;

                    try
                    {
                        using var agent = new BackgroundUpdateHost(openUpdateAgentRequested);
                        agent.Run();
                    }
                    finally
                    {
                        // Release happens on the thread that acquired the mutex, as Mutex
                        // requires, and the finally block runs even if Run throws.
                        instanceLock.ReleaseMutex();
                        instanceLock.Dispose();
                    }
                }
                else
                {
                    // Must be set before App runs, because OnStartup reads it.
                    IsWindowsUninstallRequested = uninstallRequested;

                    var app = new App();
                    app.InitializeComponent();
                    app.Run();
                }
            }
            catch (Exception ex)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("Lỗi không mong đợi:");
                sb.AppendLine();
                var current = ex;
                for (int depth = 0; current != null && depth < 5; depth++)
                {
                    if (depth > 0) sb.AppendLine("--- Inner ---");
                    sb.AppendLine($"[{current.GetType().Name}] {current.Message}");
                    if (current.StackTrace != null)
                    {
                        var stack = current.StackTrace.Split('\n');
                        for (int i = 0; i < Math.Min(4, stack.Length); i++)
                            sb.AppendLine(stack[i].Trim());
                    }
                    current = current.InnerException;
                }
                System.Windows.MessageBox.Show(
                    sb.ToString(),
                    "TorreBex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true with an owned mutex, or false with instanceLock set to null; a wait of 0
        /// only tests whether the mutex is free.
        /// </summary>
        private static bool TryAcquireAgentInstance(out Mutex instanceLock, int waitMilliseconds)
        {
            instanceLock = new Mutex(false, AgentInstanceMutexName);
            try
            {
                if (instanceLock.WaitOne(waitMilliseconds))
                    return true;
            }
            catch (AbandonedMutexException)
            {
                // A previous instance exited without releasing the mutex; this launch now owns it.
                return true;
            }
            catch
            {
            }

            // A timeout or any other failure from WaitOne ends here: the handle is disposed and
            // the caller is told the instance was not acquired.
            instanceLock.Dispose();
            instanceLock = null;
            return false;
        }
    }
}
