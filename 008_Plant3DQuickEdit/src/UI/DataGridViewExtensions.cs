/*
 * Sets a grid's non-public DoubleBuffered property through reflection.
 */
using System.Reflection;
using System.Windows.Forms;

namespace Plant3DQuickEdit.UI;

internal static class DataGridViewExtensions
{
    public static void DoubleBuffered(this DataGridView dgv, bool setting)
    {
        var pi = typeof(DataGridView).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
        // If the lookup finds no such property, nothing is set.
        pi?.SetValue(dgv, setting);
    }
}
