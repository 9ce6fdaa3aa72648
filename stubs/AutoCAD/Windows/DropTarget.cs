// Stand-in for the host's API: Autodesk.AutoCAD.Windows.DropTarget, what a drag from a palette is
// dropped on in the drawing window, and Application.DoDragDrop, which drags data onto it (here the
// drop happens at once: enter, over, then drop).
using System.Windows.Forms;

// Stand-in for the host's API: Autodesk.AutoCAD.Windows.DropTarget, the drawing area's handler of a
// drag started with Application.DoDragDrop.
namespace Autodesk.AutoCAD.Windows
{
    public abstract class DropTarget
    {
        public virtual void OnDragEnter(DragEventArgs e) { }
        public virtual void OnDragOver(DragEventArgs e) { }
        public virtual void OnDragLeave() { }
        public virtual void OnDrop(DragEventArgs e) { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class DragDropHost
    {
        internal static DragDropEffects Drop(object data, DragDropEffects allowedEffects, Windows.DropTarget target)
        {
            var dataObject = data as IDataObject ?? new DataObject(data);
            var args = new DragEventArgs(dataObject, 0, 0, 0, allowedEffects, DragDropEffects.None);
            target.OnDragEnter(args);
            if ((args.Effect & allowedEffects) == 0) { target.OnDragLeave(); return DragDropEffects.None; }
            target.OnDragOver(args);
            if ((args.Effect & allowedEffects) == 0) { target.OnDragLeave(); return DragDropEffects.None; }
            target.OnDrop(args);
            return args.Effect;
        }
        public virtual void OnDragEnter(System.Windows.Forms.DragEventArgs e) { }
        public virtual void OnDragOver(System.Windows.Forms.DragEventArgs e) { }
        public virtual void OnDragLeave() { }
        public virtual void OnDrop(System.Windows.Forms.DragEventArgs e) { }
    }
}
