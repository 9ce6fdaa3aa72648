using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DUtilities.Core;

/// <summary>
/// Plays a menu macro in one open drawing: the drawing is made current and the macro is sent to
/// its command line, as a menu item would send it (^C cancels, ';' is Enter).
/// </summary>
public static class MacroBatchRunService
{
    private static readonly TimeSpan PlaybackTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Sends the macro and returns at once; the drawing runs it when AutoCAD is idle.</summary>
    public static MacroBatchRunResult QueueMacro(MacroBatchDrawingRow row, string macroText)
    {
        var document = FindDocument(row.DocumentName);
        if (document is null)
            return new MacroBatchRunResult(false, "The drawing is no longer open.");

        var text = ToCommandString(macroText);
        if (text.Trim('\x03', '\n', ' ').Length == 0)
            return new MacroBatchRunResult(false, "The macro has no command text.");

        try
        {
            AcApp.DocumentManager.MdiActiveDocument = document;
            document.SendStringToExecute(text, true, false, true);
            return new MacroBatchRunResult(true, "Macro queued.");
        }
        catch (Exception ex)
        {
            return new MacroBatchRunResult(false, ex.Message);
        }
    }

    /// <summary>Sends the macro, then waits until the drawing has no command running.</summary>
    public static async Task<MacroBatchRunResult> RunMacroAsync(MacroBatchDrawingRow row, string macroText)
    {
        var queued = QueueMacro(row, macroText);
        if (!queued.Success)
            return queued;

        var document = FindDocument(row.DocumentName);
        var deadline = DateTime.UtcNow + PlaybackTimeout;
        do
        {
            await Task.Delay(100);
            if (document is null || document.IsDisposed)
                return new MacroBatchRunResult(false, "The drawing was closed while the macro ran.");
        }
        while (!string.IsNullOrEmpty(document.CommandInProgress) && DateTime.UtcNow < deadline);

        return string.IsNullOrEmpty(document.CommandInProgress)
            ? new MacroBatchRunResult(true, "Macro finished.")
            : new MacroBatchRunResult(false, "The macro is still running in " + document.CommandInProgress + ".");
    }

    /// <summary>
    /// "^C^C_LINE;0,0;5,5;;" gives two cancels, then "_LINE\n0,0\n5,5\n\n". The text always ends
    /// with Enter, so the last command is entered.
    /// </summary>
    internal static string ToCommandString(string? macroText)
    {
        var text = (macroText ?? "").Trim();
        if (text.StartsWith("*", StringComparison.Ordinal))
            text = text.Substring(1);
        text = text.Replace("^C", "\x03").Replace("^c", "\x03").Replace("^M", "\n").Replace(';', '\n');
        return text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith(" ", StringComparison.Ordinal) ? text : text + "\n";
    }

    private static Document? FindDocument(string documentName)
    {
        foreach (Document document in AcApp.DocumentManager)
        {
            if (string.Equals(document.Name, documentName, StringComparison.OrdinalIgnoreCase))
                return document;
        }
        return null;
    }
}
