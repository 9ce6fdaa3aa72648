/*
 * Accepts any drag over the palette as a copy and, on drop, runs the supplied callback without
 * reading the dropped data.
 */
using System.Windows.Forms;
using AcWin = Autodesk.AutoCAD.Windows;

namespace Plant3DSpecSearch.UI;

internal sealed class SpecPartDropTarget : AcWin.DropTarget
{
    private readonly Action _onDrop;

    public SpecPartDropTarget(Action onDrop)
    {
        _onDrop = onDrop;
    }

    public override void OnDragEnter(DragEventArgs e)
    {
        e.Effect = DragDropEffects.Copy;
    }

    public override void OnDragOver(DragEventArgs e)
    {
        e.Effect = DragDropEffects.Copy;
    }

    public override void OnDrop(DragEventArgs e)
    {
        e.Effect = DragDropEffects.Copy;
        _onDrop();
    }
}
