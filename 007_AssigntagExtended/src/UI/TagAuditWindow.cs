using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AssigntagExtended.Config;
using AssigntagExtended.Core;
using AssigntagExtended.Models;
using Autodesk.AutoCAD.ApplicationServices;
using AppServices = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AssigntagExtended.UI;

/// <summary>
/// The active-drawing tab of the Tag Audit palette: one row per tag row of the drawing, problems
/// first; zoom to an item, assign next numbers to the selected items.
/// </summary>
public partial class TagAuditWindow : UserControl
{
    private readonly ObservableCollection<TagAuditItem> _items = new();

    public TagAuditWindow()
    {
        InitializeComponent();
        ItemsGrid.ItemsSource = _items;
    }

    /// <summary>Rescans the active drawing with the merged config's filters.</summary>
    public void Refresh()
    {
        Document doc = AppServices.DocumentManager.MdiActiveDocument;
        _items.Clear();
        if (doc == null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        TagScanResult result = ActiveDrawingTagScanner.Scan(doc, ConfigStore.LoadMergedForDocument(doc));
        foreach (TagAuditItem item in result.Items) _items.Add(item);
        StatusText.Text = result.Message;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void ZoomTo_Click(object sender, RoutedEventArgs e) => ZoomToSelected();

    private void ItemsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => ZoomToSelected();

    private void ZoomToSelected()
    {
        if (ItemsGrid.SelectedItem is not TagAuditItem item) return;
        TagNavigationResult result = TagNavigationService.ZoomTo(item);
        StatusText.Text = result.Success ? "Zoomed to " + (string.IsNullOrEmpty(item.Tag) ? item.DisplayClassName : item.Tag) + "." : result.ErrorMessage;
    }

    private void AssignNext_Click(object sender, RoutedEventArgs e)
    {
        var selected = ItemsGrid.SelectedItems.OfType<TagAuditItem>().ToList();
        if (!TagAuditActionPolicy.CanAssignNext(selected))
        {
            StatusText.Text = "Assign Next applies to selected equipment, instruments and inline assets only.";
            return;
        }

        Document doc = AppServices.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        int assigned = 0, failed = 0;
        // The palette runs outside a command, so the document is locked for the writes.
        using (doc.LockDocument())
        {
            foreach (TagAuditItem item in selected)
            {
                if (AutoAssignNextNumberService.Assign(item.ObjectId).Success) assigned++;
                else failed++;
            }
        }

        Refresh();
        StatusText.Text = $"Assign Next: {assigned} assigned, {failed} failed. " + StatusText.Text;
    }
}
