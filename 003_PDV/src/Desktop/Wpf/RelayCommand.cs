/*
 * Wraps a delegate as an ICommand for data binding, and with no predicate CanExecute returns true.
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called, so the owner must call it
 * after any state the predicate reads has changed.
 */
using System;
using System.Windows.Input;

namespace PDV.Desktop.Wpf
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
