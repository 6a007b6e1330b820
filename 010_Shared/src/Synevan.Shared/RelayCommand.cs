/*
 * Wraps an Action as an ICommand that is always enabled and ignores its parameter.
 */
using System;
using System.Windows.Input;

namespace Synevan.Shared
{
    /// <summary>
    /// A command that runs an action.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        public RelayCommand(Action execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Never raised, as CanExecute cannot change.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
