// Stand-in for the host's API: Autodesk.AutoCAD.Windows.DropTarget, the drawing area's handler of a
// drag started with Application.DoDragDrop.
namespace Autodesk.AutoCAD.Windows
{
    public abstract class DropTarget
    {
        public virtual void OnDragEnter(System.Windows.Forms.DragEventArgs e) { }
        public virtual void OnDragOver(System.Windows.Forms.DragEventArgs e) { }
        public virtual void OnDragLeave() { }
        public virtual void OnDrop(System.Windows.Forms.DragEventArgs e) { }
    }
}
