using System;
using System.Windows.Input;

namespace Microsoft.Practices.Composite.Presentation.Commands
{
    /// <summary>
    /// Prism 2's (Composite Application Library) command that calls a delegate; the library is
    /// served by no package registry, so the members the view models use are written here.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _ExecuteMethod;

        private readonly Func<T, bool> _CanExecuteMethod;

        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, null)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            if (executeMethod == null)
            {
                throw new ArgumentNullException("executeMethod");
            }
            _ExecuteMethod = executeMethod;
            _CanExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(T parameter)
        {
            return _CanExecuteMethod == null || _CanExecuteMethod(parameter);
        }

        public void Execute(T parameter)
        {
            _ExecuteMethod(parameter);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute((T)parameter);
        }

        void ICommand.Execute(object parameter)
        {
            Execute((T)parameter);
        }
    }
}
