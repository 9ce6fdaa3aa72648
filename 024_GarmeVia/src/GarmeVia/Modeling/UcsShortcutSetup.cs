using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace GarmeVia.Modeling;

/// <summary>
/// Keyboard shortcuts for the transparent UCS rotation commands while a UCS modeling command runs:
/// Alt+X, Alt+Y and Alt+Z turn the working plane a quarter turn about that axis, with Shift the
/// other way, and Alt+R resets it. The key hook is installed on a later idle tick, once the editor
/// is quiescent, the same way ClipperShortcutSetup defers its work.
/// </summary>
internal static class UcsShortcutSetup
{
    private const uint KeyDown = 0x0100;
    private const uint SystemKeyDown = 0x0104;
    private static bool _queued;
    private static bool _installed;

    internal static void Schedule()
    {
        if (_queued || _installed) return;
        _queued = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += InstallOnIdle;
    }

    private static void InstallOnIdle(object sender, EventArgs e)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Waits, like the Clipper menu cleanup, for an active, quiescent document with no command
        // running.
        if (doc == null || !doc.Editor.IsQuiescent || !string.IsNullOrEmpty(doc.CommandInProgress)) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= InstallOnIdle;
        _queued = false;
        if (_installed) return;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += OnMessage;
        _installed = true;
    }

    /// <summary>
    /// Detaches the pending idle handler and the key hook, so nothing runs after the add-in has
    /// been terminated.
    /// </summary>
    internal static void Shutdown()
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= InstallOnIdle;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= OnMessage;
        _queued = false;
        _installed = false;
    }

    /// <summary>
    /// The command a key gives while a UCS modeling session is current, or null for any other key.
    /// </summary>
    internal static string? CommandFor(int virtualKey, bool alt, bool shift)
    {
        if (!alt) return null;
        return virtualKey switch
        {
            'X' => shift ? "RKUCS_XNEG" : "RKUCS_X",
            'Y' => shift ? "RKUCS_YNEG" : "RKUCS_Y",
            'Z' => shift ? "RKUCS_ZNEG" : "RKUCS_Z",
            'R' when !shift => "RKUCS_RESET",
            _ => null
        };
    }

    private static void OnMessage(object sender, PreTranslateMessageEventArgs args)
    {
        if (args.Handled) return;
        uint message = (uint)args.Message.message;
        if (message != KeyDown && message != SystemKeyDown) return;
        var session = UcsModelingSession.Active;
        if (session == null || !session.IsCurrent) return;
        var modifiers = System.Windows.Forms.Control.ModifierKeys;
        string? command = CommandFor(
            (int)args.Message.wParam.ToInt64(),
            (modifiers & System.Windows.Forms.Keys.Alt) != 0,
            (modifiers & System.Windows.Forms.Keys.Shift) != 0);
        if (command == null) return;
        args.Handled = true;
        // The leading apostrophe runs the command transparently inside the active drag.
        session.Document.SendStringToExecute("'" + command + " ", true, false, false);
    }
}
