/*
 * Installs, keeps alive and removes a background agent executable kept in a fixed folder under
 * Program Files. InstallOrUpdateAgent takes the cross-process UpdateOperationLock only while the
 * executable is placed or recovered. After releasing it, it registers a logon task and a 15-minute
 * watchdog task through schtasks, writes Start Menu shortcuts and an uninstall registry key, and
 * starts the agent. RunWatchdog restarts agent processes that predate a superseded-image timestamp
 * and starts one if no other is running. RemoveAgent undoes all of this best-effort, setting a
 * flag that ScheduleAgentDirectoryCleanupAfterCurrentProcessExit reads to delete the folder after
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace TorreBex.Services
{
    internal static class StartupUpdateService
    {
        internal const string ScheduledTaskName = "GarvoRo Revit Add-in Updater";
        /// <summary>
        /// Passed by the logon task and by every direct launch of the agent in this class.
        /// </summary>
        internal const string BackgroundUpdateArgument = "--background-update";
        /// <summary>
        /// Argument stored in the main Start Menu shortcut.
        /// </summary>
        internal const string OpenUpdateAgentArgument = "--open-update-agent";
        /// <summary>
        /// Argument of the 15-minute watchdog task command.
        /// </summary>
        internal const string WatchdogArgument = "--watchdog";
        /// <summary>
        /// Argument used by the uninstall shortcut and by the registry UninstallString.
        /// </summary>
        internal const string UninstallArgument = "--uninstall";
        private const string AgentFileName = "GarvoRo_UpdateAgent.exe";
        private const string StartMenuFolderName = "GARVORO";
        private const string StartMenuShortcutName = "Garvoro Add-in.lnk";
        /// <summary>
        /// Shortcut name from earlier installs; it is only ever deleted here, never created.
        /// </summary>
        private const string LegacyStartMenuShortcutName = "GARVORO Update Agent.lnk";
        private const string StartMenuUninstallShortcutName = "Uninstall Garvoro Add-in.lnk";
        private const string UninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GarvoRoRevitAddin";
        /// <summary>
        /// Second scheduled task, created by EnsureWatchdogTaskRegistered and deleted by
        /// RemoveAgent.
        /// </summary>
        private const string WatchdogTaskName = "GarvoRo Revit Add-in Updater Watchdog";
        /// <summary>
        /// Set only by RemoveAgent, and true only when the directory delete failed while this
        /// process runs from AgentPath; ScheduleAgentDirectoryCleanupAfterCurrentProcessExit does
        /// nothing unless it is set.
        /// </summary>
        private static bool _agentDirectoryCleanupPending;

        internal static string AgentDirectory
        {
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "GarvoRo",
                "UpdateAgent");
        }

        internal static string AgentPath
        {
            get => Path.Combine(AgentDirectory, AgentFileName);
        }

        /// <summary>
        /// CommonPrograms is the all-users Start Menu, so these shortcuts appear for every user of
        /// the machine.
        /// </summary>
        private static string StartMenuShortcutPath
        {
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                StartMenuFolderName,
                StartMenuShortcutName);
        }

        private static string LegacyStartMenuShortcutPath
        {
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                StartMenuFolderName,
                LegacyStartMenuShortcutName);
        }

        private static string StartMenuUninstallShortcutPath
        {
            get => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                StartMenuFolderName,
                StartMenuUninstallShortcutName);
        }

        /// <summary>
        /// Throws if the lock cannot be taken or any file, task, shortcut or registry step fails; a
        /// throw before the registration steps leaves tasks and shortcuts untouched.
        /// </summary>
        public static void InstallOrUpdateAgent()
        {
            // The running executable is the payload; comparing it with AgentPath below tells a
            // fresh install apart from a run of the installed copy.
            string sourcePath = Process.GetCurrentProcess().MainModule.FileName;
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new InvalidOperationException("Không tìm thấy file Setup để tạo trình cập nhật nền.");

            // Do not replace or clean the shared production directory while another
            // GarvoRo operation is writing into it. Wait briefly for that operation
            // to finish.
            UpdateOperationLock operationLock = null;
            // Up to 20 attempts with a 500 ms sleep after each failure, so about 10 seconds before
            // giving up.
            for (int attempt = 0; attempt < 20 && operationLock == null; attempt++)
            {
                operationLock = UpdateOperationLock.TryAcquire();
                if (operationLock == null)
                    System.Threading.Thread.Sleep(500);
            }

            if (operationLock == null)
                throw new InvalidOperationException(
                    "Trình cập nhật nền của GARVORO đang thay tệp. Hãy thử lại sau ít giây.");

            // Only the file steps run under the lock; tasks, shortcuts and the registry key are
            // written after it is released.
            using (operationLock)
            {
                // Each call throws on failure, which aborts the install before anything below
                // runs.
                AgentExecutableUpdateTransaction.EnsureProductionAgentDirectoryOrThrow();
                AgentExecutableUpdateTransaction.RemoveLegacyConfigurationOrThrow(AgentPath);

                // When running from outside the shared folder, copy Setup to GARVORO.
                // When already running from GARVORO, recover the existing installation
                // instead of treating Setup as the source payload.
                if (!PathsEqual(sourcePath, AgentPath))
                {
                    AgentExecutableUpdateTransaction.InstallOrReplaceSignedSourceOrThrow(
                        sourcePath,
                        AgentPath);
                }
                else
                {
                    AgentExecutableUpdateTransaction.RecoverOrThrow(AgentPath);
                }
            }

            // Exceptions from here on reach the caller even though the executable is already in
            // place.
            RegisterScheduledTasks();
            // The legacy shortcut is removed before the current ones are written, so only current
            // shortcuts remain.
            TryDeleteStartMenuShortcut(LegacyStartMenuShortcutPath);
            CreateOrUpdateStartMenuShortcuts();
            CreateOrUpdateUninstallRegistration();
            // Runs last, so the agent is only started once every registration step has succeeded.
            StartAgentIfNotRunning();
        }

        /// <summary>
        /// Every step swallows its own failure, so a missing task or shortcut does not stop the
        /// later steps.
        /// </summary>
        public static void RemoveAgent()
        {
            try
            {
                RunSchtasks("/Delete /TN \"" + ScheduledTaskName + "\" /F");
            }
            catch
            {
            }

            try
            {
                RunSchtasks("/Delete /TN \"" + WatchdogTaskName + "\" /F");
            }
            catch
            {
            }

            TryDeleteStartMenuShortcut(StartMenuShortcutPath);
            TryDeleteStartMenuShortcut(LegacyStartMenuShortcutPath);
            TryDeleteStartMenuShortcut(StartMenuUninstallShortcutPath);
            TryDeleteUninstallRegistration();

            // Other agent processes are stopped before the folder delete, since a running
            // executable in it would block removal.
            StopOtherAgentProcesses();
            try
            {
                SafeDirectoryDelete.Delete(AgentDirectory);
            }
            catch
            {
                // If this process is not the agent, the flag is cleared and no cleanup is retried.
                _agentDirectoryCleanupPending = IsCurrentProcessAgent();
            }
        }

        private static void RunSchtasks(string arguments)
        {
            // Full path from the system directory, so schtasks is not resolved through PATH.
            string systemDirectory = Environment.SystemDirectory;
            string schtasksPath = Path.Combine(systemDirectory, "schtasks.exe");
            var startInfo = new ProcessStartInfo
            {
                FileName = schtasksPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using (Process process = Process.Start(startInfo))
            {
                // Fails on no process, on a run longer than 15 seconds, or on a nonzero exit code;
                // the message is the same for create and delete calls.
                if (process == null || !process.WaitForExit(15000) || process.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        "Không thể đăng ký tác vụ cập nhật nền của GARVORO.");
                }
            }
        }

        private static void RegisterScheduledTasks()
        {
            // Each \\\" becomes \" in the argument, the escaped quote schtasks expects inside a
            // quoted /TR, so /TR "\"C:\Program Files\...\exe\" --background-update" keeps the
            // spaced path as one token.
            string command = "\\\"" + AgentPath + "\\\" " + BackgroundUpdateArgument;
            // Runs at each logon after a 30-second delay at the highest run level, interactive
            // only; /F overwrites an existing task, so reinstalling does not fail.
            RunSchtasks(
                "/Create /TN \"" + ScheduledTaskName + "\" " +
                "/TR \"" + command + "\" /SC ONLOGON /RL HIGHEST /IT " +
                "/DELAY 0000:30 /F");
            EnsureWatchdogTaskRegistered();
        }

        /// <summary>
        /// Same quoting as the logon task; /SC MINUTE /MO 15 repeats every 15 minutes and /F
        /// replaces any existing registration.
        /// </summary>
        internal static void EnsureWatchdogTaskRegistered()
        {
            string watchdogCommand = "\\\"" + AgentPath + "\\\" " + WatchdogArgument;
            RunSchtasks(
                "/Create /TN \"" + WatchdogTaskName + "\" " +
                "/TR \"" + watchdogCommand + "\" /SC MINUTE /MO 15 " +
                "/RL HIGHEST /IT /F");
        }

        /// <summary>
        /// Scans running agent processes by name, restarts stale ones, and starts a new agent when
        /// none other counts as healthy; never throws.
        /// </summary>
        internal static void RunWatchdog()
        {
            try
            {
                // Nothing to watch once the executable has been removed.
                if (!File.Exists(AgentPath))
                    return;

                // Null means no threshold, so no process is treated as stale and any other agent
                // process counts as healthy.
                DateTime? supersededImageThresholdUtc = AgentExecutableUpdateTransaction
                    .GetSupersededImageTimestampUtc(AgentPath);
                int currentProcessId = Process.GetCurrentProcess().Id;
                string exeName = Path.GetFileNameWithoutExtension(AgentFileName);
                bool healthyAgentRunning = false;
                foreach (Process process in Process.GetProcessesByName(exeName))
                {
                    try
                    {
                        // The watchdog itself runs from AgentPath, so it shares the process name
                        // and must not count itself.
                        if (process.Id == currentProcessId)
                            continue;

                        // Stale means running exactly from AgentPath and started before the
                        // threshold; a process whose path or start time cannot be read counts as
                        // healthy.
                        if (supersededImageThresholdUtc.HasValue &&
                            IsAgentImageProcess(process) &&
                            IsProcessStartedBefore(process, supersededImageThresholdUtc.Value))
                        {
                            // A restarted process does not set healthyAgentRunning.
                            RestartStaleAgentProcess(process);
                            continue;
                        }

                        healthyAgentRunning = true;
                    }
                    finally
                    {
                        // Disposes every Process returned by the scan, including skipped ones.
                        process.Dispose();
                    }
                }

                if (healthyAgentRunning)
                    return;

                var startInfo = new ProcessStartInfo
                {
                    FileName = AgentPath,
                    Arguments = BackgroundUpdateArgument,
                    WorkingDirectory = AgentDirectory,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Failures go to a per-user log under LocalApplicationData; a failure while
                // logging is swallowed too, so the task always ends quietly.
                try
                {
                    string localAppData = Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData);
                    string logDirectory = Path.Combine(localAppData, "GarvoRo");
                    Directory.CreateDirectory(logDirectory);
                    string logPath = Path.Combine(logDirectory, "update-agent.log");
                    File.AppendAllText(
                        logPath,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Watchdog: " +
                        $"{ex.GetType().Name}: {ex.Message}{Environment.NewLine}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Counts every process with the agent's name, including the current one, so when install
        /// runs from AgentPath itself no second agent is started.
        /// </summary>
        private static void StartAgentIfNotRunning()
        {
            string exeName = Path.GetFileNameWithoutExtension(AgentFileName);
            if (Process.GetProcessesByName(exeName).Length > 0)
                return;

            var startInfo = new ProcessStartInfo
            {
                FileName = AgentPath,
                Arguments = BackgroundUpdateArgument,
                WorkingDirectory = AgentDirectory,
                UseShellExecute = true
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// Writes both shortcuts through one WScript.Shell instance, which is released even if a
        /// shortcut fails.
        /// </summary>
        private static void CreateOrUpdateStartMenuShortcuts()
        {
            string shortcutDirectory = Path.GetDirectoryName(StartMenuShortcutPath);
            if (string.IsNullOrWhiteSpace(shortcutDirectory))
                return;

            Directory.CreateDirectory(shortcutDirectory);

            // The shell is created from its ProgID and driven by late-bound reflection, so no
            // interop assembly is needed; an unregistered ProgID throws.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
                throw new InvalidOperationException("Không thể tạo lối tắt Garvoro Add-in trong Start Menu.");

            object shell = null;
            try
            {
                shell = Activator.CreateInstance(shellType);
                CreateOrUpdateStartMenuShortcut(
                    shell,
                    StartMenuShortcutPath,
                    OpenUpdateAgentArgument,
                    "Garvoro Add-in cho Revit");
                CreateOrUpdateStartMenuShortcut(
                    shell,
                    StartMenuUninstallShortcutPath,
                    UninstallArgument,
                    "Gỡ cài đặt Garvoro Add-in");
            }
            finally
            {
                ReleaseComObject(shell);
            }
        }

        /// <summary>
        /// CreateShortcut opens an existing .lnk or a new one; the properties are overwritten and
        /// Save writes the file, so reruns update rather than duplicate.
        /// </summary>
        private static void CreateOrUpdateStartMenuShortcut(
            object shell,
            string shortcutPath,
            string arguments,
            string description)
        {
            object shortcut = null;
            try
            {
                shortcut = shell.GetType().InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shell,
                    new object[] { shortcutPath });

                SetComProperty(shortcut, "TargetPath", AgentPath);
                SetComProperty(shortcut, "Arguments", arguments);
                SetComProperty(shortcut, "WorkingDirectory", AgentDirectory);
                SetComProperty(shortcut, "Description", description);
                // Index 0 selects the first icon embedded in the agent executable.
                SetComProperty(shortcut, "IconLocation", AgentPath + ",0");
                shortcut.GetType().InvokeMember(
                    "Save",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shortcut,
                    null);
            }
            finally
            {
                ReleaseComObject(shortcut);
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists, so every install rewrites the same Apps &amp;
        /// Features entry.
        /// </summary>
        private static void CreateOrUpdateUninstallRegistration()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallRegistryKey))
            {
                if (key == null)
                    throw new InvalidOperationException("Không thể đăng ký Garvoro Add-in trong Windows Apps & Features.");

                string version = new RegistrationService().GetInstalledVersion();
                key.SetValue("DisplayName", "Garvoro Add-in");
                // A null installed version is stored as "unknown" rather than leaving the value
                // out.
                key.SetValue("DisplayVersion", version ?? "unknown");
                key.SetValue("Publisher", StartMenuFolderName);
                key.SetValue("InstallLocation", AgentDirectory);
                key.SetValue("DisplayIcon", AgentPath + ",0");
                // The path is quoted because it contains spaces under Program Files.
                key.SetValue("UninstallString", "\"" + AgentPath + "\" " + UninstallArgument);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size in KB, floored at 1: a 5,300,000-byte file gives 5175, a 500-byte file
                // gives 0 then 1. FileInfo.Length throws if the file is missing.
                key.SetValue(
                    "EstimatedSize",
                    (int)Math.Max(1L, new FileInfo(AgentPath).Length / 1024L),
                    RegistryValueKind.DWord);
            }
        }

        private static void TryDeleteUninstallRegistration()
        {
            try
            {
                // False suppresses the exception when the key does not exist.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallRegistryKey, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Late-bound property setter used for the COM shortcut object.
        /// </summary>
        private static void SetComProperty(object instance, string propertyName, object value)
        {
            instance.GetType().InvokeMember(
                propertyName,
                System.Reflection.BindingFlags.SetProperty,
                null,
                instance,
                new object[] { value });
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime reference to the COM object; null or non-COM
        /// values are ignored.
        /// </summary>
        private static void ReleaseComObject(object instance)
        {
            if (instance != null && System.Runtime.InteropServices.Marshal.IsComObject(instance))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(instance);
        }

        private static void TryDeleteStartMenuShortcut(string shortcutPath)
        {
            try
            {
                if (File.Exists(shortcutPath))
                    File.Delete(shortcutPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks each other agent to close, kills it after 1.5 seconds, and ignores per-process
        /// errors such as access denied or an already-exited process.
        /// </summary>
        private static void StopOtherAgentProcesses()
        {
            int currentProcessId = Process.GetCurrentProcess().Id;
            string exeName = Path.GetFileNameWithoutExtension(AgentFileName);
            foreach (Process process in Process.GetProcessesByName(exeName))
            {
                try
                {
                    if (process.Id == currentProcessId)
                        continue;

                    process.CloseMainWindow();
                    if (!process.WaitForExit(1500))
                        process.Kill();
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// MainModule can throw for protected or exited processes; those are treated as not running
        /// from AgentPath.
        /// </summary>
        private static bool IsAgentImageProcess(Process process)
        {
            try
            {
                string executablePath = process.MainModule?.FileName;
                return !string.IsNullOrEmpty(executablePath) &&
                    PathsEqual(executablePath, AgentPath);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsProcessStartedBefore(Process process, DateTime thresholdUtc)
        {
            try
            {
                // StartTime is local time, so it is converted before comparing with the UTC
                // threshold.
                DateTime startTimeUtc = process.StartTime.ToUniversalTime();
                return startTimeUtc < thresholdUtc;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes or kills the process, then starts a fresh agent and runs recovery; every failure
        /// is swallowed.
        /// </summary>
        private static void RestartStaleAgentProcess(Process process)
        {
            try
            {
                try
                {
                    process.CloseMainWindow();
                }
                catch
                {
                }

                if (!process.WaitForExit(5000))
                    process.Kill();

                // If the process is still alive after Kill plus five more seconds, no replacement
                // is started.
                if (!process.WaitForExit(5000))
                    return;

                var startInfo = new ProcessStartInfo
                {
                    FileName = AgentPath,
                    Arguments = BackgroundUpdateArgument,
                    WorkingDirectory = AgentDirectory,
                    UseShellExecute = true
                };
                Process.Start(startInfo);

                try
                {
                    // Recovery failure is ignored because the new agent has already been started.
                    AgentExecutableUpdateTransaction.RecoverOrThrow(AgentPath);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unreadable module info counts as not being the agent.
        /// </summary>
        private static bool IsCurrentProcessAgent()
        {
            try
            {
                return PathsEqual(
                    Process.GetCurrentProcess().MainModule.FileName,
                    AgentPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless RemoveAgent flagged a failed delete from inside the agent process.
        /// </summary>
        internal static void ScheduleAgentDirectoryCleanupAfterCurrentProcessExit()
        {
            if (!_agentDirectoryCleanupPending)
                return;

            try
            {
                // Falls back to cmd.exe when ComSpec is unset.
                string comSpec = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
                var startInfo = new ProcessStartInfo
                {
                    FileName = comSpec,
                    Arguments = "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + AgentDirectory + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(startInfo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both paths are made absolute and compared case-insensitively, matching Windows path
        /// rules; relative paths resolve against the current directory.
        /// </summary>
        private static bool PathsEqual(string first, string second)
        {
            return string.Equals(
                Path.GetFullPath(first),
                Path.GetFullPath(second),
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
