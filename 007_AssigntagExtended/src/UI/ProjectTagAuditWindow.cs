/*
 * A WPF panel that hosts ProjectTagAuditViewModel as its DataContext and passes button clicks and
 * grid double-clicks on to it. Opening a drawing from the list also shows the tag audit palette
 * and refreshes it. The panel's theme brushes are set at construction and set again whenever the
 * COLORTHEME system variable changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AssigntagExtended.Core;
using Autodesk.AutoCAD.ApplicationServices;
using AppServices = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AssigntagExtended.UI;

public partial class ProjectTagAuditWindow : UserControl
{
    private readonly ProjectTagAuditViewModel _vm;

    public ProjectTagAuditWindow()
    {
        InitializeComponent();
        _vm = new ProjectTagAuditViewModel();
        DataContext = _vm;
        ApplyAcadTheme();
        // The handler is removed on Unloaded, so the application event does not keep calling into
        // a panel that has been unloaded.
        AppServices.SystemVariableChanged += OnSysVarChanged;
        Unloaded += (_, _) => AppServices.SystemVariableChanged -= OnSysVarChanged;
    }

    public void Refresh() => _vm.Refresh();
    private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.Refresh();
    private void Properties_Click(object sender, RoutedEventArgs e) => _vm.EditProperties();
    private void Export_Click(object sender, RoutedEventArgs e) => _vm.ExportToExcel();
    private void OpenInTagAudit_Click(object sender, RoutedEventArgs e) => OpenSelectedInTagAudit();
    private void DrawingsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_vm.SelectedDrawing != null)
            OpenSelectedInTagAudit();
    }
    private void OpenSelectedInTagAudit()
    {
        // The tag audit palette is refreshed only after the drawing opened or was activated, so
        // the palette audits that drawing.
        if (!_vm.OpenSelectedDrawing()) return;
        AuditPaletteManager.ShowTagAudit().Refresh();
    }

    private void OnSysVarChanged(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
    {
        // Only COLORTHEME changes trigger a repaint; every other system variable is ignored.
        if (e.Name.Equals("COLORTHEME", StringComparison.OrdinalIgnoreCase))
            ApplyAcadTheme();
    }

    private void ApplyAcadTheme()
    {
        static SolidColorBrush B(string hex) => (SolidColorBrush)new BrushConverter().ConvertFrom(hex);
        // Only COLORTHEME value 1 selects the light brushes. Any other value, or a failed read or
        // cast, uses the other set.
        bool isLight;
        try
        {
            short ct = (short)AppServices.GetSystemVariable("COLORTHEME");
            isLight = ct == 1;
        }
        catch { isLight = false; }

        // Only the window background, border and status bar brushes differ between the two sets;
        // every other key gets the same colour either way.
        Resources["Theme.WindowBg"] = B(isLight ? "#F4F6F8" : "#E6EBF1");
        Resources["Theme.WindowFg"] = B("#1F2833");
        Resources["Theme.SurfaceBg"] = B("#FFFFFF");
        Resources["Theme.DeepBg"] = B("#FFFFFF");
        Resources["Theme.BorderBr"] = B(isLight ? "#C3CBD5" : "#AEB8C4");
        Resources["Theme.SecondBorder"] = B("#B6C0CC");
        Resources["Theme.SecondText"] = B("#56616F");
        Resources["Theme.ButtonBg"] = B("#FFFFFF");
        Resources["Theme.StatusBg"] = B(isLight ? "#E9EDF2" : "#DDE4EC");
        Resources["Theme.StatusFg"] = B("#56616F");
        Resources["Theme.HelpBg"] = B("#EAF3FF");
    }
}
