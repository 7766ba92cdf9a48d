/*
 * Wraps delegates as a WPF ICommand. Execute passes its parameter to the stored action, and
 * CanExecute calls the stored predicate. Bound controls query CanExecute again only when the owner
 * calls RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;


namespace MUC.Framework
{
    public class RelayCommand : ICommand
    {
        #region Fields

        readonly Action<object> _execute;
        /// <summary>
        /// The predicate takes no argument, so CanExecute ignores the command parameter. A null
        /// predicate counts as always executable.
        /// </summary>
        readonly Func<bool> _canExecute;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// With no predicate given, the command can always execute.
        /// </summary>
        public RelayCommand(Action<object> execute) : this(execute, () => true)
        {
        }

        public RelayCommand(Action<object> execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion // Constructors

        #region ICommand Members

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void RaiseCanExecuteChanged()
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var handler = this.CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion // ICommand Members
    }
}
