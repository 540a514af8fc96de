/*
 * Wraps a parameterless Action, with an optional Func<bool> guard, as a WPF ICommand; CanExecute
 * and Execute both ignore the command parameter.
 */
using System;
using System.Windows.Input;

namespace ZenmeVan.ViewModel
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public DelegateCommand(Action execute)
              : this(execute, null)
        {
        }

        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            // A null guard, which the one-argument constructor passes, means the command is always
            // enabled.
            if (this.canExecute == null)
            {
                return true;
            }

            return this.canExecute();
        }

        public void Execute(object parameter)
        {
            this.execute();
        }

        /// <summary>
        /// Bound controls only re-query CanExecute when this is called.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }

}
