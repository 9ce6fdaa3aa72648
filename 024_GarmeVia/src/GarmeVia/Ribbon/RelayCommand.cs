/*
 * Turns a Ribbon button press into an AutoCAD command string sent to the active drawing,
 * optionally starting the toolkit modules first. When no document is active, the press does
 * nothing.
 */
using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GarmeVia.Ribbon
{
    internal sealed class RelayCommand : ICommand
    {
        private readonly string _command;
        private readonly Func<bool>? _canExecute;
        private readonly bool _initializeToolkit;

        public RelayCommand(string command, Func<bool>? canExecute = null,
            bool initializeToolkit = true)
        {
            _command = command;
            _canExecute = canExecute;
            _initializeToolkit = initializeToolkit;
        }

        public event EventHandler? CanExecuteChanged;
        /// <summary>
        /// A null predicate gives null, which is not false, so the command counts as enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() != false;

        public void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
                return;
            if (_initializeToolkit)
                ToolkitModules.Initialize();
            // The string is queued as typed input, with the document activated and the command
            // echoed. It runs when AutoCAD next reads input, not during this call.
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command, true,
                false, true);
        }

        public void RaiseCanExecuteChanged()
            => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
