/*
 * Wraps an in-process delegate as a WPF ICommand, so a Ribbon button can run code directly instead
 * of sending a command string. Before the delegate runs, it can start the toolkit modules; that
 * start-up throws when the licence check fails, and the action then does not run.
 */
using System;
using System.Windows.Input;

namespace GarmeVia.Ribbon
{
    // Runs a Ribbon action in-process. Only an explicit tool step may initialize modules.
    internal sealed class ActionRelayCommand : ICommand
    {
        private readonly Action _action;
        private readonly Func<bool> _canExecute;
        private readonly bool _initializeToolkit;

        public ActionRelayCommand(Action action, Func<bool> canExecute = null, bool initializeToolkit = true)
        {
            _action = action;
            _canExecute = canExecute;
            _initializeToolkit = initializeToolkit;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// With no predicate, the command is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter)
        {
            if (!CanExecute(parameter))
                return;
            if (_initializeToolkit)
                ToolkitModules.Initialize();
            _action();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
