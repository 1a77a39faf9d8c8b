/*
 * Adapts delegates to WPF's ICommand. Execute passes the parameter to the stored action, and
 * CanExecute asks the stored predicate. The one-argument constructor uses a predicate that always
 * returns true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace ConverterFWTool
{
    public class ActionCommand : ICommand
    {
        private readonly Action<object> Action;
        private readonly Predicate<object> Predicate;

        public ActionCommand(Action<object> action)
        : this(action, x => true) { }

        public ActionCommand(Action<object> action, Predicate<object> predicate)
        {
            this.Action = action;
            this.Predicate = predicate;
        }

        public bool CanExecute(object parameter)
        {
            return this.Predicate(parameter);
        }

        public void Execute(object parameter)
        {
            this.Action(parameter);
        }

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// whenever it suggests a requery, not on a signal from this command.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
