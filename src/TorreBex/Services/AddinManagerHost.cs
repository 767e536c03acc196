/*
 * Runs a dedicated background STA thread with its own WPF dispatcher, and creates the window and
 * view model on it. Callers on other threads can then show the window or shut everything down by
 * queuing work to that dispatcher. _ready is the handshake: the constructor starts the thread, and
 * Show and Dispose wait on the event before touching _dispatcher. Closing the window only hides it
 * until shutdown begins, so one window instance lives until Dispose. Exceptions on the UI thread
 * are logged and swallowed instead of ending the thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using TorreBex.ViewModels;
using TorreBex.Views;

namespace TorreBex.Services
{
    /// <summary>
    /// Owns a long-lived STA WPF dispatcher that hosts the modeless add-in manager window.
    /// </summary>
    internal sealed class AddinManagerHost : IDisposable
    {
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim(false);
        private readonly AddinManagerService _logger = new AddinManagerService();
        private Thread _uiThread;
        private Dispatcher _dispatcher;
        private AddinManagerWindow _window;
        private AddinManagerViewModel _viewModel;
        private bool _disposed;
        private bool _closing;

        public AddinManagerHost()
        {
            _uiThread = new Thread(RunUiThread);
            _uiThread.IsBackground = true;
            _uiThread.Name = "GarvoRo Add-in Manager";
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
        }

        public void Show()
        {
            // Waits up to five seconds for the UI thread. Returns silently if the thread is not
            // ready in time or never created a dispatcher.
            if (_disposed || !_ready.Wait(TimeSpan.FromSeconds(5)) || _dispatcher == null) return;
            SafeBeginInvoke(delegate
            {
                // Checked again on the UI thread, because Dispose may have run between queuing and
                // execution.
                if (_disposed || _window == null) return;
                _viewModel.Activate();
                if (!_window.IsVisible) _window.Show();
                _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
            });
        }

        private void RunUiThread()
        {
            try
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                _dispatcher.UnhandledException += OnDispatcherUnhandledException;
                // Hide is handed to the view model so it can close the window through the same
                // hide path used by the Closing handler.
                _viewModel = new AddinManagerViewModel(Hide);
                _window = new AddinManagerWindow();
                _window.DataContext = _viewModel;
                _window.Closing += OnWindowClosing;
                _ready.Set();
                // Blocks here, pumping messages, until Dispose queues BeginInvokeShutdown.
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                _logger.WriteLog("HOST | FAILED | " + ex);
            }
            finally
            {
                // Releases waiters even when setup threw, so Show and Dispose do not wait out
                // their timeouts.
                if (!_ready.IsSet) _ready.Set();
            }
        }

        private void Hide()
        {
            if (_window == null) return;
            _viewModel.Deactivate();
            _window.Hide();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // During shutdown the close goes ahead. Otherwise it is cancelled and turned into a
            // hide.
            if (_closing) return;
            e.Cancel = true;
            Hide();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _logger.WriteLog("DISPATCHER | FAILED | " + e.Exception);
            // Marking the exception handled keeps the dispatcher loop running after the error is
            // logged.
            e.Handled = true;
        }

        /// <summary>
        /// Queues the action without waiting for it. Logs both a failure to queue and any exception
        /// thrown by the action itself.
        /// </summary>
        private void SafeBeginInvoke(Action action)
        {
            try
            {
                _dispatcher.BeginInvoke(new Action(delegate
                {
                    try { action(); }
                    catch (Exception ex) { _logger.WriteLog("DISPATCH | FAILED | " + ex); }
                }));
            }
            catch (Exception ex)
            {
                _logger.WriteLog("DISPATCH QUEUE | FAILED | " + ex);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first, so any Show that runs afterwards returns early.
            _disposed = true;

            if (!_ready.Wait(TimeSpan.FromSeconds(2)) || _dispatcher == null)
            {
                _logger.WriteLog("HOST | Dispatcher was not ready during shutdown.");
                return;
            }

            SafeBeginInvoke(delegate
            {
                // _closing lets OnWindowClosing allow the real close instead of hiding.
                _closing = true;
                if (_viewModel != null) _viewModel.Dispose();
                if (_window != null) _window.Close();
                _dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
            });

            // Waits at most two seconds for the thread to finish. Because it is a background
            // thread, it will not keep the process alive if it overruns.
            if (_uiThread != null && !_uiThread.Join(TimeSpan.FromSeconds(2)))
                _logger.WriteLog("HOST | Dispatcher did not stop within two seconds.");
            _ready.Dispose();
        }
    }
}
