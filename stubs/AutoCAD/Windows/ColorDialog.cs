// Stand-in for the CAD host's API: Autodesk.AutoCAD.Windows.ColorDialog, the host's color picker.
// The stand-in host shows no UI: the dialog is cancelled.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.Windows
{
    public class ColorDialog
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IncludeByBlockByLayer { get; set; } = true;

        public System.Windows.Forms.DialogResult ShowDialog()
        {
            HostIO.Write("[color dialog not shown by the stand-in host]\n");
            return System.Windows.Forms.DialogResult.Cancel;
        }
    }
}
