using System;
using System.Windows.Input;

namespace DocuSign.PrintDriverApplication.ViewModel
{
    /// <summary>
    /// A command that runs an action and ignores the CommandParameter.
    /// </summary>
    public class ActionCommand : ActionCommand<object>
    {
        public ActionCommand(Action action, bool canExecute)
            : base(parameter => action(), canExecute)
        {
        }
    }

    /// <summary>
    /// A command that runs an action on the binding's CommandParameter, cast to T. The
    /// can-execute flag is fixed when the command is made, so CanExecuteChanged never fires.
    /// </summary>
    public class ActionCommand<T> : ICommand
    {
        private readonly Action<T> _action;
        private readonly bool _canExecute;

        public ActionCommand(Action<T> action, bool canExecute)
        {
            _action = action;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute;
        }

        public void Execute(object parameter)
        {
            _action((T)parameter);
        }
    }
}
