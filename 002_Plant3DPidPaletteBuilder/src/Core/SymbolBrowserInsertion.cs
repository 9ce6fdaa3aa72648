/*
 * Turns one queued symbol at a time into a native Plant symbol insertion. The pending request, the
 * loaded tool and its temporary file are held in static fields, so every caller shares them. Queue
 * validates the project, drawing and symbol, stores a request and sends a command string to the
 * document. ExecutePending takes and clears that request, rescans the project for the symbol by
 * key, writes a tool file to the temp folder, loads it as a Tool and runs it against the main
 * window. It then raises Launched, or reports the error to the command line and Failed. Terminate
 * drops any request and releases the tool now if the editor is idle, or on a later idle event.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DPidPaletteBuilder.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DPidPaletteBuilder.Core;

internal static class SymbolBrowserInsertion
{
    /// <summary>
    /// Only the symbol key is stored, so ExecutePending looks the symbol up again instead of using
    /// an object that may be stale.
    /// </summary>
    private sealed record Request(Document Document, string ProjectPath, string SymbolKey);
    /// <summary>
    /// Wraps a raw window handle as IWin32Window so that Tool.Execute can receive the application's
    /// main window.
    /// </summary>
    private sealed class DrawingWindow : System.Windows.Interop.IWin32Window
    {
        internal DrawingWindow(IntPtr handle) => Handle = handle;
        public IntPtr Handle { get; }
    }

    private static Request? _pending;
    private static Tool? _activeTool;
    private static string? _toolFile;

    internal static bool IsPending => _pending != null;
    internal static event Action<string, string>? Launched;
    internal static event Action<string>? Failed;

    internal static string CurrentProjectPath()
        => PlantApplication.CurrentProject?.ProjectFolderPath is { Length: > 0 } path ? Path.GetFullPath(path).TrimEnd('\\', '/') : "";

    /// <summary>
    /// Unlike CanStartCommand, this treats the absence of an active document as idle. Both checks
    /// require CMDACTIVE to be 0 and return false if reading that state throws.
    /// </summary>
    internal static bool CadIsIdle()
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            return (document?.Editor.IsQuiescent ?? true)
                && Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) == 0;
        }
        catch { return false; }
    }

    internal static bool CanStartCommand()
    {
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            return document != null && string.IsNullOrEmpty(document.CommandInProgress)
                && Convert.ToInt32(Application.GetSystemVariable("CMDACTIVE")) == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks run in this order: the project path matches case-insensitively, there is an active
    /// document, the PnId project part gives the drawing an id above 0, and the drawing is
    /// writable. The first check that fails throws a message meant for the user.
    /// </summary>
    internal static Document RequireDrawing(string projectPath)
    {
        if (!string.Equals(CurrentProjectPath(), projectPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The project changed. Refresh Symbol Browser before inserting.");

        var document = Application.DocumentManager.MdiActiveDocument
            ?? throw new InvalidOperationException("Open a P&ID drawing in this project first.");
        var project = PlantApplication.CurrentProject;
        if (project == null || !project.ProjectParts.Contains("PnId")
            || project.ProjectParts["PnId"].DataLinksManager.GetDrawingId(document.Database) <= 0)
            throw new InvalidOperationException("Open a registered P&ID drawing in this project first.");
        if (document.IsReadOnly) throw new InvalidOperationException("The active drawing is read-only.");
        return document;
    }

    internal static void Queue(
        string projectPath, PidSymbol symbol, Document? expectedDocument = null)
    {
        // Only one request can wait at a time, and it must be consumed or cancelled before another
        // is queued.
        if (_pending != null) throw new InvalidOperationException("An insertion is already queued.");
        if (!CanStartCommand()) throw new InvalidOperationException("Finish or cancel the current drawing command first.");
        var document = RequireDrawing(projectPath);
        if (expectedDocument != null && !ReferenceEquals(document, expectedDocument))
            throw new InvalidOperationException("The active drawing changed. Drag the symbol again.");
        if (!symbol.BlockExists) throw new InvalidOperationException("The symbol block is missing from the project.");
        if (symbol.MissingTagFormat) throw new InvalidOperationException(symbol.TaggingMessage);
        // The request is stored before the command is sent so that it is already visible when the
        // command runs. If sending throws, the request is cleared so it cannot block later calls
        // to Queue.
        _pending = new Request(document, projectPath, symbol.Key);
        try { document.SendStringToExecute("RKPIDBROWSERINSERT ", true, false, false); }
        catch { _pending = null; throw; }
    }

    internal static void ExecutePending()
    {
        // The request is cleared before any check, so a failure below cannot leave it queued.
        var request = _pending;
        _pending = null;
        if (request == null) return;
        try
        {
            if (!ReferenceEquals(RequireDrawing(request.ProjectPath), request.Document))
                throw new InvalidOperationException("The active drawing changed. Select the symbol again.");
            // Rescanning reads the project's current state, so a style removed or left without a
            // block or tag format since queuing is caught here.
            var symbol = PidProjectScanner.Scan().Symbols.FirstOrDefault(
                s => string.Equals(s.Key, request.SymbolKey, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("This graphical style no longer exists. Refresh Symbol Browser.");
            if (!symbol.BlockExists) throw new InvalidOperationException("The symbol block is missing from the project.");
            if (symbol.MissingTagFormat)
                throw new InvalidOperationException(
                    symbol.TaggingMessage + " Refresh Symbol Browser after updating Project Setup.");
            // The previous tool and its file are released before a new one is made, so at most one
            // temporary tool file is tracked.
            ReleaseTool();
            var root = Path.Combine(Path.GetTempPath(), "GarmeVia", "SymbolBrowser");
            Directory.CreateDirectory(root);
            // Each launch gets a new GUID file name, so the name never collides with an earlier
            // file that could not be deleted.
            _toolFile = Path.Combine(root, Guid.NewGuid().ToString("N") + ".atc");
            NativeSymbolToolDefinition.Create(symbol).Save(_toolFile);
            _activeTool = CatalogItem.FromFile(_toolFile) as Tool
                ?? throw new InvalidOperationException("Plant 3D could not load the symbol tool.");
            if (_activeTool.CreateAcadTool(suppressReparameterization: true) == null)
                throw new InvalidOperationException("The native Plant symbol tool is unavailable.");
            _activeTool.Execute(0, new DrawingWindow(Application.MainWindow.Handle), Point.Empty);
            Launched?.Invoke(request.ProjectPath, symbol.Key);
        }
        catch (Exception ex)
        {
            // Errors are written to whichever document is active now and passed to Failed
            // subscribers; nothing is rethrown to the command.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nSymbol Browser: {ex.Message}\n");
            Failed?.Invoke(ex.Message);
        }
    }

    internal static void CancelPending() => _pending = null;

    internal static void Terminate()
    {
        CancelPending();
        if (CadIsIdle()) { ReleaseTool(); return; }
        // Removing the handler before adding it keeps repeated Terminate calls from subscribing it
        // twice.
        Application.Idle -= ReleaseOnIdle;
        Application.Idle += ReleaseOnIdle;
    }

    private static void ReleaseOnIdle(object? sender, EventArgs e)
    {
        // The handler keeps waiting through idle events until CadIsIdle is true, then unsubscribes
        // itself before releasing the tool.
        if (!CadIsIdle()) return;
        Application.Idle -= ReleaseOnIdle;
        ReleaseTool();
    }

    private static void ReleaseTool()
    {
        _activeTool?.Dispose();
        _activeTool = null;
        if (_toolFile != null)
        {
            // Lock and permission failures are ignored, and the path is forgotten anyway, so such
            // a file stays in the temp folder.
            try { File.Delete(_toolFile); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            _toolFile = null;
        }
    }
}
