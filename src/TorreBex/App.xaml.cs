/*
 * Starts the interactive WPF window. It installs a handler that shows any unhandled dispatcher
 * exception in a message box, creates and shows MainWindow, and, when Program set the uninstall
 * flag, queues BeginWindowsUninstall on the window's view model. Error text covers up to five
 * nested exceptions, with the first three stack lines of each.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TorreBex.Services;
using TorreBex.ViewModels;
using TorreBex.Views;

namespace TorreBex
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += (s, ex) =>
            {
                System.Windows.MessageBox.Show(
                    BuildExceptionMessage(ex.Exception),
                    "TorreBex - Debug Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the message
                // box closes instead of letting WPF end the process.
                ex.Handled = true;
            };
            
            var window = new MainWindow();
            window.Show();

            if (Program.IsWindowsUninstallRequested)
            {
                // Queued through BeginInvoke so the uninstall starts after the window has been
                // shown; nothing happens if DataContext is not a MainViewModel.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    (window.DataContext as MainViewModel)?.BeginWindowsUninstall();
                }));
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            StartupUpdateService.ScheduleAgentDirectoryCleanupAfterCurrentProcessExit();

            base.OnExit(e);
        }

        private static string BuildExceptionMessage(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            var current = ex;
            // The depth limit cuts long chains: with seven nested exceptions only the outer five
            // are reported.
            for (int depth = 0; current != null && depth < 5; depth++)
            {
                if (depth > 0) sb.AppendLine("\n--- Inner Exception ---");
                sb.AppendLine("Type: " + current.GetType().FullName);
                sb.AppendLine("Message: " + current.Message);
                if (!string.IsNullOrEmpty(current.StackTrace))
                {
                    var lines = current.StackTrace.Split('\n');
                    for (int i = 0; i < Math.Min(3, lines.Length); i++)
                        sb.AppendLine(lines[i].Trim());
                }
                current = current.InnerException;
            }
            return sb.ToString();
        }
    }
}
