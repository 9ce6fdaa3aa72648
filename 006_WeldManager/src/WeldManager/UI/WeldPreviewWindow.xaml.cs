/*
 * Modal preview of a weld numbering plan. Confirm builds the window, attaches the toolkit theme
 * and reports true only when the dialog ends with DialogResult true, which the Apply button sets;
 * any other way of closing counts as not confirmed.
 */
using System.Collections.Generic;
using System.Windows;
using Plant3DToolkit.UI;
using WeldManager.Core;

namespace WeldManager.UI
{
    /// <summary>Shows the planned weld numbers, in path order, before they are written.</summary>
    internal partial class WeldPreviewWindow : Window
    {
        WeldPreviewWindow(IReadOnlyList<WeldNumberChange> plan, string title, WeldPreviewDrawing drawing)
        {
            InitializeComponent();
            Title = title;
            // When the drawing number equals the file name, it is not repeated; with a number
            // different from the file name, both appear, as in "Drawing N (F). 3 weld number(s)
            // will change."
            DrawingText.Text = drawing.Number == drawing.FileName
                ? $"Drawing: {drawing.FileName}. {plan.Count} weld number(s) will change."
                : $"Drawing {drawing.Number} ({drawing.FileName}). {plan.Count} weld number(s) will change.";
            ChangesGrid.ItemsSource = plan;
        }

        /// <summary>True when the user applies the plan.</summary>
        internal static bool Confirm(IReadOnlyList<WeldNumberChange> plan, string title, WeldPreviewDrawing drawing)
        {
            WeldPreviewWindow window = new(plan, title, drawing);
            ToolkitWindowTheme.Attach(window);
            // ShowModalWindow returns a nullable bool, so only an explicit true counts as
            // confirmation.
            return Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(window) == true;
        }

        void Apply_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
