/*
 * Adapts an asynchronous delegate to ICommand for button bindings and refuses new runs while one
 * is in flight. Exceptions from the delegate go to the optional handler and are otherwise dropped,
 * and the busy flag is cleared in every case. Changes in availability are routed through the WPF
 * CommandManager requery mechanism.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorreBex.ViewModels
{
    /// <summary>
    /// Simple async relay command for WPF button bindings.
    /// </summary>
    internal sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _executeAsync;
        private readonly Func<bool>? _canExecute;
        private readonly Action<Exception>? _onException;
        private bool _isExecuting;

        public AsyncRelayCommand(
            Func<Task> executeAsync,
            Func<bool>? canExecute,
            Action<Exception>? onException)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
            _onException = onException;
        }

        public bool CanExecute(object? parameter)
        {
            return !_isExecuting && (_canExecute == null || _canExecute());
        }

        public async void Execute(object? parameter)
        {
            // Checked again here because Execute can be called without a prior CanExecute.
            if (!CanExecute(parameter))
            {
                return;
            }

            _isExecuting = true;
            // Asks bindings to re-query so the bound button turns disabled during the run.
            RaiseCanExecuteChanged();
            try
            {
                await _executeAsync();
            }
            catch (Exception ex)
            {
                _onException?.Invoke(ex);
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers join CommandManager.RequerySuggested, so they also fire on WPF's own
            // requery triggers, not only on RaiseCanExecuteChanged.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void RaiseCanExecuteChanged()
        {
            // Invalidation makes WPF re-query every command, not just this one.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
