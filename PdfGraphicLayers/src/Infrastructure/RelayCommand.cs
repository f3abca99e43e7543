/*
 * Wraps an execute delegate and an optional predicate as an ICommand for view-model bindings;
 * WPF's CommandManager decides when command state is re-queried.
 */
using System;
using System.Windows.Input;

namespace PdfGraphicLayers.Infrastructure
{
    /// <summary>
    /// Легковесная реализация ICommand для MVVM без внешних зависимостей.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _canExecute = canExecute;
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            // Handlers attach to the global RequerySuggested event, so WPF re-queries CanExecute
            // after input; RaiseCanExecuteChanged forces that re-query for every command, not only
            // this one.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
