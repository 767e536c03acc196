/*
 * Runs an update notification window on its own background STA thread with its own dispatcher and
 * queues every Show, ShowAsApplication, Hide and Dispose call onto that thread. Each call waits a
 * few seconds for a ready event that is set once the window exists, and is silently dropped if it
 * is not set in time. The window has two modes: a corner toast that can be dismissed per waiting
 * version, and an application window that is centered, shown in the taskbar and not hidden by
 * Hide. A user close becomes a hide; only Dispose really closes the window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using TorreBex.Models;
using TorreBex.ViewModels;
using TorreBex.Views;

namespace TorreBex.Services
{
    internal sealed class UpdatePopupHost : IDisposable
    {
        private readonly Action<UpdatePopupPrimaryAction> _primaryAction;
        /// <summary>
        /// Signalled once the dispatcher and window exist, or when the UI thread fails, so waiting
        /// callers never block past their timeout.
        /// </summary>
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        private Thread _uiThread;
        private Dispatcher _dispatcher;
        private UpdateNotificationWindow _window;
        private UpdatePopupViewModel _viewModel;
        private bool _disposed;
        private bool _closing;
        private bool _isApplicationWindow;
        /// <summary>
        /// Version of the last WaitingForRevit notice the user dismissed; a later Show of that same
        /// version in that state, with the primary action enabled, is skipped, while any other
        /// version or state is shown again.
        /// </summary>
        private string _dismissedWaitingVersion;
        /// <summary>
        /// Read by RequestPrimaryAction to choose which action the callback receives.
        /// </summary>
        private UpdatePopupPresentation _currentPresentation;

        public UpdatePopupHost(Action<UpdatePopupPrimaryAction> primaryAction)
        {
            _primaryAction = primaryAction;
            StartUiThread();
        }

        public void Show(UpdatePopupPresentation presentation)
        {
            if (_disposed || presentation == null
                || !_ready.Wait(TimeSpan.FromSeconds(5)) || _dispatcher == null) return;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again on the UI thread because Dispose may have run between queueing and
                // execution.
                if (_disposed || _window == null || _viewModel == null) return;
                _currentPresentation = presentation;
                // Dismissal is contextual: a new version (or manual check/default
                // installer activation) must be visible even if ×/KEEP hid an older
                // waiting notice. Keep the same instance so Fluent Open/Close animates.
                if (presentation.State == UpdatePopupState.WaitingForRevit
                    && presentation.IsPrimaryActionEnabled
                    && string.Equals(_dismissedWaitingVersion, presentation.Version,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _viewModel.Apply(presentation);
                if (!_window.IsVisible) _window.Show();
                _window.UpdateLayout();
                // Once shown as an application the window stays centered; otherwise it docks near
                // the bottom-right corner.
                if (_isApplicationWindow) CenterInWorkArea();
                else PositionInWorkArea();
            }), Array.Empty<object>());
        }

        public void ShowAsApplication(UpdatePopupPresentation presentation)
        {
            if (_disposed || presentation == null
                || !_ready.Wait(TimeSpan.FromSeconds(5)) || _dispatcher == null) return;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposed || _window == null || _viewModel == null) return;
                // Stays set until Dismiss clears it, so later Show calls keep centering and Hide
                // leaves the window alone.
                _isApplicationWindow = true;
                _currentPresentation = presentation;
                _viewModel.Apply(presentation);
                _window.ShowInTaskbar = true;
                _window.ShowActivated = true;
                _window.Topmost = false;
                if (!_window.IsVisible) _window.Show();
                _window.UpdateLayout();
                CenterInWorkArea();
                _window.Activate();
            }), Array.Empty<object>());
        }

        public void Hide()
        {
            if (_disposed || !_ready.Wait(TimeSpan.FromSeconds(2)) || _dispatcher == null) return;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // A running installer owns its window; do not hide it under the user.
                if (!_isApplicationWindow) _window?.Hide();
            }), Array.Empty<object>());
        }

        private void StartUiThread()
        {
            _uiThread = new Thread(() =>
            {
                try
                {
                    // Creates the dispatcher bound to this thread; the view model and window below
                    // belong to it and may only be touched through it.
                    _dispatcher = Dispatcher.CurrentDispatcher;
                    _dispatcher.UnhandledException += OnDispatcherUnhandledException;
                    _viewModel = new UpdatePopupViewModel(
                        new Action(RequestPrimaryAction), new Action(Dismiss));
                    _window = new UpdateNotificationWindow { DataContext = _viewModel };
                    _window.Closing += OnWindowClosing;
                    // Dispatcher.Run then blocks this thread, processing queued calls until
                    // Dispose requests shutdown.
                    _ready.Set();
                    Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    LogPopupException(ex);
                }
                finally
                {
                    // Disposal may win the race; never leave dispose waiting before retrying shutdown.
                    if (!_ready.IsSet) _ready.Set();
                }
            })
            {
                // A background thread does not keep the process alive if Dispose is never called.
                IsBackground = true,
                Name = "GarvoRo Update Popup"
            };
            // WPF windows require a single-threaded apartment, so this must be set before Start.
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
        }

        private void RequestPrimaryAction()
        {
            try
            {
                // Falls back to None when nothing has been presented yet.
                _primaryAction?.Invoke(_currentPresentation?.PrimaryAction
                    ?? UpdatePopupPrimaryAction.None);
            }
            catch
            {
                // The visible state remains the source of truth if routing fails.
            }
        }

        private void Dismiss()
        {
            // Only a waiting notice records its version; dismissing any other state hides the
            // window without suppressing later shows.
            if (_currentPresentation?.State == UpdatePopupState.WaitingForRevit)
                _dismissedWaitingVersion = _currentPresentation.Version;
            _isApplicationWindow = false;
            _window.ShowInTaskbar = false;
            _window.Hide();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_closing) return;
            // The close is cancelled and turned into a hide so the same window can be shown again;
            // Dispose sets _closing to let the real close through.
            e.Cancel = true;
            Dismiss();
        }

        private void PositionInWorkArea()
        {
            var area = SystemParameters.WorkArea;
            // Example: a 1920-wide work area and a 360-wide window give Left = 1920 − 360 − 24 =
            // 1536; Max keeps the window on screen when it is larger than the area.
            _window.Left = Math.Max(area.Left, area.Right - _window.ActualWidth - 24);
            _window.Top = Math.Max(area.Top, area.Bottom - _window.ActualHeight - 24);
        }

        private void CenterInWorkArea()
        {
            var area = SystemParameters.WorkArea;
            // Example: a 1920-wide area and a 400-wide window give Left = 760; a window wider than
            // the area is pinned to the area's left edge.
            _window.Left = area.Left + Math.Max(0, (area.Width - _window.ActualWidth) / 2);
            _window.Top = area.Top + Math.Max(0, (area.Height - _window.ActualHeight) / 2);
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogPopupException(e.Exception);
            // Marked handled so an exception in popup code is logged without ending the dispatcher
            // loop.
            e.Handled = true;
        }

        private static void LogPopupException(Exception ex)
        {
            try
            {
                var root = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "GarvoRo");
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "update-agent.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Popup: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}");
            }
            catch
            {
                // Diagnostics never influence selection or running Revit.
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Waits at most two seconds for the UI thread; if it never became ready nothing is
            // queued, and the background thread ends with the process.
            if (!_ready.Wait(TimeSpan.FromSeconds(2)) || _dispatcher == null) return;
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Set before Close so OnWindowClosing lets the close through; the shutdown that
                // follows ends Dispatcher.Run on the UI thread.
                _closing = true;
                _window?.Close();
                _dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            }), Array.Empty<object>());
        }
    }
}
