/*
 * Two ICommand implementations for binding: the plain one ignores the command parameter, and the
 * generic one casts it to T for both the action and the predicate. Without a predicate, CanExecute
 * is always true. CanExecuteChanged fires only when the owner calls OnCanExecuteChanged, so code
 * that changes what the predicate depends on must call it before the bound control asks again.
 */
using System;
using System.Windows.Input;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// A command that runs an action; CanExecute asks the optional predicate, and
    /// OnCanExecuteChanged tells the bound control to ask again.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // A null action fails here at construction rather than at the first Execute.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public void Execute(object parameter) => _execute();

        public void OnCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// The cast throws InvalidCastException for a parameter of another type, and
        /// NullReferenceException for a null parameter when T is a non-nullable value type. Execute
        /// casts the same way.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);

        public void Execute(object parameter) => _execute((T)parameter);

        public void OnCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
