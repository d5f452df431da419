/*
 * Two ICommand wrappers for WPF bindings: one runs a synchronous delegate, and the other awaits a
 * Task and refuses to start again while the previous run is unfinished. Both route
 * CanExecuteChanged to CommandManager.RequerySuggested, so bound controls re-ask CanExecute
 * whenever WPF requeries rather than on an event raised by the command itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PrineTo.Core
{
    /// <summary>Команда на делегатах. Доступность перепроверяет CommandManager.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }

    /// <summary>Асинхронная команда: пока задача идёт, повторно не запускается.</summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        /// <summary>
        /// Set and cleared on the thread that calls Execute and read by CanExecute. Because Execute
        /// checks CanExecute itself, a direct second call during a run returns without starting
        /// anything.
        /// </summary>
        private bool _running;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => !_running && (_canExecute == null || _canExecute());

        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
            _running = true;
            // Forces an immediate requery so bound controls disable now instead of waiting for
            // WPF's own requery. The finally block does the same to re-enable them even when the
            // task faults.
            CommandManager.InvalidateRequerySuggested();
            try { await _execute(); }
            finally
            {
                _running = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
