/*
 * Runs a drag from the symbol browser onto the active P&ID drawing and, when the drop is accepted,
 * queues the symbol for insertion. Begin checks the symbol and the editor state, pins the active
 * drawing through SymbolBrowserInsertion.RequireDrawing, and then starts the drag. The nested drop
 * target repeats the same checks on enter, over and drop, so the drop shows Copy only while that
 * same document is still active and can start a command. After the drag returns, Begin reads the
 * target's Accepted flag and passes the pinned document to Queue.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.Core;

internal sealed class SymbolBrowserDragDrop : IDisposable
{
    private sealed class DrawingDropTarget : Autodesk.AutoCAD.Windows.DropTarget
    {
        private readonly string _projectPath;
        private readonly Document _document;

        internal bool Accepted { get; private set; }

        internal DrawingDropTarget(string projectPath, Document document)
        {
            _projectPath = projectPath;
            _document = document;
        }

        /// <summary>
        /// Gives Copy only when the drag offers Copy, a command can start, nothing is already
        /// queued, and the project's active drawing is the same Document instance pinned when the
        /// drag began. Any exception from these checks, such as RequireDrawing throwing after a
        /// project switch, becomes None so it does not escape the drag.
        /// </summary>
        private System.Windows.Forms.DragDropEffects Effect(System.Windows.Forms.DragEventArgs e)
        {
            try
            {
                return (e.AllowedEffect & System.Windows.Forms.DragDropEffects.Copy) != 0
                    && SymbolBrowserInsertion.CanStartCommand()
                    && !SymbolBrowserInsertion.IsPending
                    && ReferenceEquals(SymbolBrowserInsertion.RequireDrawing(_projectPath), _document)
                    ? System.Windows.Forms.DragDropEffects.Copy
                    : System.Windows.Forms.DragDropEffects.None;
            }
            catch { return System.Windows.Forms.DragDropEffects.None; }
        }

        public override void OnDragEnter(System.Windows.Forms.DragEventArgs e)
            => e.Effect = Effect(e);
        public override void OnDragOver(System.Windows.Forms.DragEventArgs e)
            => e.Effect = Effect(e);
        public override void OnDrop(System.Windows.Forms.DragEventArgs e)
        {
            e.Effect = Effect(e);
            // Accepted stays false when the drop lands elsewhere or is refused here.
            Accepted = e.Effect == System.Windows.Forms.DragDropEffects.Copy;
        }
    }

    /// <summary>
    /// The hidden control serves only as the drag source handed to DoDragDrop; Dispose releases it.
    /// </summary>
    private readonly System.Windows.Forms.Control _source = new();

    /// <summary>
    /// Returns false for a drop that was refused or landed elsewhere, and throws when the symbol or
    /// editor state rules out a drag before it starts.
    /// </summary>
    internal bool Begin(string projectPath, PidSymbol symbol)
    {
        if (!symbol.BlockExists) throw new InvalidOperationException("The symbol block is missing from the project.");
        if (symbol.MissingTagFormat) throw new InvalidOperationException(symbol.TaggingMessage);
        if (!SymbolBrowserInsertion.CanStartCommand() || SymbolBrowserInsertion.IsPending)
            throw new InvalidOperationException("Finish or cancel the current drawing command first.");
        var document = SymbolBrowserInsertion.RequireDrawing(projectPath);

        var target = new DrawingDropTarget(projectPath, document);
        Application.DoDragDrop(_source, "GarmeVia.PidSymbol", System.Windows.Forms.DragDropEffects.Copy, target);
        if (!target.Accepted) return false;
        // Passing the pinned document makes Queue refuse the insertion if the active drawing
        // changed between the drop and queuing.
        SymbolBrowserInsertion.Queue(projectPath, symbol, document);
        return true;
    }

    public void Dispose() => _source.Dispose();
}
