namespace Plant3DCableBasket.UI;

using System.Windows;
using System.Windows.Controls;
using Plant3DCableBasket.Routing;

/// <summary>
/// Chooses one verified tee, cross or reducer definition for the picked section. Tees also choose
/// the side of the main direction the branch leaves on (1 left, -1 right).
/// </summary>
internal sealed class TrayJunctionWindow : Window
{
    internal TrayJunctionDefinition SelectedDefinition { get; private set; } = null!;
    internal int Side { get; private set; } = 1;

    /// <summary>
    /// routing is true while a route is being drawn (the fitting is placed at the current end),
    /// false when it is inserted into an existing straight.
    /// </summary>
    internal TrayJunctionWindow(IReadOnlyList<TrayJunctionDefinition> definitions, TrayJunctionKind kind, bool routing)
    {
        Title = kind switch
        {
            TrayJunctionKind.Tee => routing ? "Tee — place at the route end" : "Tee — insert into the straight",
            TrayJunctionKind.Cross => routing ? "Cross — place at the route end" : "Cross — insert into the straight",
            _ => routing ? "Reducer — place at the route end" : "Reducer — insert into the straight",
        };
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var panel = new StackPanel();
        root.Children.Add(panel);
        panel.Children.Add(SettingsStyle.Text(Title, 20, bold: true));
        var select = new ComboBox
        {
            ItemsSource = definitions.Select(d => $"{d.Part.Article} · {d.Part.Description} · outlet {d.OutletProfile.WidthMm:G} mm"
                + (d.BranchProfile is { } branch ? $" · branch {branch.WidthMm:G} mm" : "")).ToArray(),
            SelectedIndex = 0,
            Margin = new Thickness(0, 12, 0, 10),
            Padding = new Thickness(5),
        };
        panel.Children.Add(select);
        var side = new ComboBox { ItemsSource = new[] { "Left of main direction", "Right of main direction" }, SelectedIndex = 0, Padding = new Thickness(5) };
        if (kind == TrayJunctionKind.Tee) panel.Children.Add(side);
        var accept = SettingsStyle.Button(routing ? "Place fitting" : "Insert fitting", () =>
        {
            SelectedDefinition = definitions[select.SelectedIndex];
            Side = side.SelectedIndex == 0 ? 1 : -1;
            DialogResult = true;
        }, true);
        accept.IsEnabled = definitions.Count > 0;
        buttons.Children.Add(accept);
        buttons.Children.Add(SettingsStyle.Button("Cancel", () => DialogResult = false));
    }
}
