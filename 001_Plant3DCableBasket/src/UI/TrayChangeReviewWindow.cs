/*
 * Shows a modal review of a tray change, with a preview and a read-only BOM grid for the route
 * before the change and then for the route after it. The dialog only reports the choice: Apply
 * sets DialogResult to true, and Cancel sets it to false.
 */
namespace Plant3DCableBasket.UI;

using System.Windows;
using System.Windows.Controls;
using Plant3DCableBasket.Bom;
using Plant3DCableBasket.Routing;


/// <summary>
/// Shows before and after previews and BOM rows for an explicit tray change.
/// </summary>
internal sealed class TrayChangeReviewWindow : Window
{
    internal TrayChangeReviewWindow(DirectTrayRoute before, DirectTrayRoute after, string title = "Review assembly size change")
    {
        Title = title;
        Width = 900;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DockPanel root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        // The footer is docked to the bottom before the scroll viewer is added, so the buttons
        // stay visible while the content scrolls.
        StackPanel footer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        footer.Children.Add(SettingsStyle.Button("Apply all changes", delegate
        {
            DialogResult = true;
        }, true));
        footer.Children.Add(SettingsStyle.Button("Cancel", delegate
        {
            DialogResult = false;
        }, false));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        StackPanel panel = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(SettingsStyle.Text("All connected components are validated together. Review dimensions and item numbers before applying.", 16, bold: true));
        // Both routes go through the same rendering steps, so the two previews and the two grids
        // are directly comparable.
        foreach ((string heading, DirectTrayRoute route) in new (string, DirectTrayRoute)[] { ("Before", before), ("After", after) })
        {
            panel.Children.Add(SettingsStyle.Text(heading, 16, bold: true));
            var preview = new TrayProductPreview();
            preview.Show(TrayNetworkGeometry.Build(route));
            panel.Children.Add(preview);
            // The BOM rows come from the route's components under the "review" label, and
            // MaxHeight keeps each grid compact inside the scrolling panel.
            DataGrid grid = new DataGrid { ItemsSource = TrayBomBuilder.Build(DirectTrayBom.Components("review", route)), IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false, MaxHeight = 170 };
            panel.Children.Add(grid);
        }
    }
}
