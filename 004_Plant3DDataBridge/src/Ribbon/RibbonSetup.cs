/*
 * Builds a "Data Bridge" ribbon panel once AutoCAD first raises Idle after AddTab is called, and
 * places it on a shared tab that is found by id or created. Each button holds a RelayCommand that
 * sends a command string to the active drawing's command line. Two buttons also hold a predicate
 * that disables them when the active drawing's Data Bridge configuration can't be changed. The
 * panel id is the marker that stops the panel from being added twice.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using Plant3DDataBridge.Config;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Plant3DDataBridge.Ribbon;

/// <summary>
/// Adapts a command-line string to the WPF ICommand that a ribbon button uses; with no predicate
/// the command is always enabled.
/// </summary>
internal class RelayCommand : System.Windows.Input.ICommand
{
    private readonly string _command;
    private readonly Func<bool> _canExecute;
    public RelayCommand(string command, Func<bool> canExecute = null) { _command = command; _canExecute = canExecute; }
    /// <summary>
    /// Adding or removing handlers does nothing, so this class never raises a change notification;
    /// enablement is whatever CanExecute returns when it is called.
    /// </summary>
    public event System.EventHandler CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object parameter)
    {
        // Re-checks the predicate when clicked, so a disabled state also holds at execution time.
        if (!CanExecute(parameter)) return;
        // Nothing happens when no drawing is active; the arguments activate the document, don't
        // wrap up an inactive one, and echo the string on the command line.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command, true, false, true);
    }
}

public static class RibbonSetup
{
    private const string TabId = "GarmeVia_Tab";
    private const string PanelId = "Plant3DDataBridge_Panel";

    public static void AddTab()
    {
        // Defers building until AutoCAD raises Idle, so AddTab itself does not touch the ribbon.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    private static void OnIdle(object sender, System.EventArgs e)
    {
        // Unsubscribes first so the panel is built at most once, even when a later step returns
        // early; if the ribbon is null here, no later attempt is made.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;

        RibbonControl ribbon = ComponentManager.Ribbon;
        if (ribbon == null) return;

        // A panel whose source carries PanelId on any tab means the panel already exists, so
        // calling AddTab again does not duplicate it.
        foreach (RibbonTab tab in ribbon.Tabs)
            foreach (RibbonPanel panel in tab.Panels)
                if (panel.Source?.Id == PanelId) return;

        RibbonTab targetTab = GetOrCreateToolkitTab(ribbon);

        var panelSource = new RibbonPanelSource
        {
            Title = "Data Bridge",
            Id = PanelId
        };

        panelSource.Items.Add(
            CreateButton(
                "Choose Data",
                "Select one or more compatible Plant 3D components, filter configured external rows, preview mapped values, and apply the chosen row.",
                "P3DBRIDGE_LOOKUP",
                "InteractiveLookup"));

        panelSource.Items.Add(
            CreateButton(
                "Preview",
                "Run the configured external data sync in preview mode.\n\nShows every change that would be made in a before→after grid without writing anything. Click Apply in the preview window to run the real sync.",
                "P3DBRIDGE_PREVIEW",
                "Preview"));

        panelSource.Items.Add(
            CreateButton(
                "Sync Now",
                "Run the configured external data sync for the active drawing.\n\nUse this after changing source data or before issuing updated drawings.",
                "P3DBRIDGE_SYNC",
                "Sync"));

        panelSource.Items.Add(
            CreateButton(
                "Sync Open",
                "Run the configured external data sync for every open DWG drawing.\n\nEach drawing is activated, zoomed all, saved, synced, and saved again.",
                "P3DBRIDGE_SYNCOPEN",
                "SyncOpen"));

        panelSource.Items.Add(
            CreateButton(
                "Show Sync Preview",
                "Toggle whether the review dialog appears before Sync writes changes.\n\nWhen ON (default), you see and accept/reject individual changes before anything is written. When OFF, all changes are applied automatically.",
                "P3DBRIDGE_TOGGLEPREVIEW",
                "TogglePreview"));

        // Starts a second row, which puts Configure and Data Sources below the five command
        // buttons.
        panelSource.Items.Add(new RibbonRowBreak());

        panelSource.Items.Add(
            CreateButton(
                "Configure",
                "Open the External Data Bridge configuration.\n\nSet data sources, class filters, conditions, and property mappings.",
                "P3DBRIDGE_CONFIG",
                "Config",
                CanConfigureDataBridge));

        panelSource.Items.Add(
            CreateButton(
                "Data Sources",
                "Add or edit Data Bridge data sources directly.\n\nUse this to add Excel, SQLite, SQL Server, or OData sources and preview their rows.",
                "P3DBRIDGE_DATASOURCES",
                "DataSources",
                CanEditDataBridge));

        targetTab.Panels.Add(new RibbonPanel { Source = panelSource });
    }

    private static RibbonTab GetOrCreateToolkitTab(RibbonControl ribbon)
    {
        // Reuses an existing tab with TabId, so panels that share that tab stay together instead
        // of being split across two tabs with the same title.
        RibbonTab tab = ribbon.FindTab(TabId);
        if (tab != null) return tab;

        tab = new RibbonTab
        {
            Title = "GarmeVia",
            Id = TabId,
        };

        ribbon.Tabs.Add(tab);
        return tab;
    }

    private static RibbonButton CreateButton(
        string text, string tooltip, string command, string id,
        Func<bool> canExecute = null)
    {
        var button = new RibbonButton();
        button.Text = text;
        button.ToolTip = tooltip;
        button.Id = $"Plant3DDataBridge_{id}";
        // The leading underscore selects the non-localized command name, and the trailing space
        // ends the command as Enter would, e.g. "P3DBRIDGE_SYNC" is sent as "_P3DBRIDGE_SYNC ".
        button.CommandHandler = new RelayCommand($"_{command} ", canExecute);
        button.ShowText = true;
        button.Size = RibbonItemSize.Standard;
        button.Orientation = System.Windows.Controls.Orientation.Vertical;
        return button;
    }

    /// <summary>
    /// Enables Configure only when a drawing is active and its config is not read-only; if the
    /// check throws, the button stays enabled.
    /// </summary>
    private static bool CanConfigureDataBridge()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return false;

        try
        {
            return !ConfigManager.IsConfigReadOnly(doc);
        }
        catch
        {
            return true;
        }
    }

    private static bool CanEditDataBridge()
    {
        Autodesk.AutoCAD.ApplicationServices.Document doc =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return false;

        try
        {
            // Enabled when no user config file exists yet, or when it exists and is readable and
            // not read-only; e.g. an existing file that can't be read disables the button.
            BridgeConfigFileState state = ConfigManager.GetUserConfigFileState(doc);
            return !state.Exists || (state.CanRead && !state.IsReadOnly);
        }
        catch
        {
            return true;
        }
    }
}
