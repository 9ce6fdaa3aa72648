/*
 * An ICommand that is always enabled and, when executed, queues its stored command string on the
 * active drawing, echoed; with no active drawing nothing happens.
 */
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DUtilities.Ribbon;

internal class RelayCommand : ICommand
{
    private readonly string _command;

    public RelayCommand(string command) => _command = command;

    /// <summary>
    /// CanExecute never changes, so subscribers are not stored.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) =>
        Application.DocumentManager.MdiActiveDocument?
            .SendStringToExecute(_command, true, false, true);
}
