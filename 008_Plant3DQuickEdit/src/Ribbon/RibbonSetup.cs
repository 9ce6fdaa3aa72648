/*
 * Adds one "Quick Edit" panel to a custom ribbon tab on the first AutoCAD idle tick after
 * AddPanel, and skips it if a panel with the same Id already exists on any tab. The tab is reused
 * when found by Id, otherwise created. Each button carries a RelayCommand that, when clicked,
 * sends its command string to the active document.
 */
using System;
using Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows.Input;
using System.Windows.Controls;

namespace Plant3DQuickEdit.Ribbon
{
    // Routes the button's click command through AutoCAD's command queue so it
    // runs on the UI thread (SendStringToExecute) instead of inside the WPF
    // click event's synchronization context.
    internal sealed class RelayCommand : ICommand
    {
        /// <summary>
        /// This holds the full text queued on click. CreateButton builds it as "_" + command + " ",
        /// so "QEDIT" becomes "_QEDIT ", with the trailing space ending the command name the way
        /// Enter would.
        /// </summary>
        private readonly string _command;
        public RelayCommand(string command) { _command = command; }

        /// <summary>
        /// The accessors are empty and CanExecute is fixed to true, so the buttons are always
        /// enabled and never re-query.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        /// <summary>
        /// With no active document the click does nothing. The flags ask AutoCAD to activate the
        /// document, leave inactive documents alone, and echo the command.
        /// </summary>
        public void Execute(object? parameter) =>
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command, true, false, true);
    }

    public static class RibbonSetup
    {
        /// <summary>
        /// This Id is what lets a later run find and reuse the tab instead of adding a second one.
        /// </summary>
        private const string TabId = "GarmeVia_Tab";
        /// <summary>
        /// This Id is what the duplicate check in OnIdle compares against on every tab.
        /// </summary>
        private const string PanelId = "Plant3DQuickEdit_Panel";

        // The ribbon may not be ready when the plug-in loads, so the panel is
        // added on the next idle tick.
        public static void AddPanel() =>
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;

        /// <summary>
        /// The handler unsubscribes itself first, so it runs only once per AddPanel call. If the
        /// ribbon is still null at that point, it returns without adding the panel.
        /// </summary>
        private static void OnIdle(object? sender, System.EventArgs e)
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            // Already added.
            foreach (var t in ribbon.Tabs)
                foreach (var p in t.Panels)
                    if (p.Source?.Id == PanelId)
                        return;

            var panel = BuildPanel();
            // The panel is built before the tab is looked up or created, so a tab is only added
            // together with a panel.
            GetOrCreateToolkitTab(ribbon).Panels.Add(panel);
        }

        private static RibbonTab GetOrCreateToolkitTab(RibbonControl ribbon)
        {
            var tab = ribbon.FindTab(TabId);
            if (tab != null) return tab;

            tab = new RibbonTab { Title = "GarmeVia", Id = TabId };
            ribbon.Tabs.Add(tab);
            return tab;
        }

        /// <summary>
        /// The layout is two buttons, a row break, and then three more buttons.
        /// </summary>
        private static RibbonPanel BuildPanel()
        {
            var source = new RibbonPanelSource
            {
                Title = "Quick Edit",
                Id = PanelId
            };

            source.Items.Add(CreateButton(
                "Quick Edit",
                "Open or refresh the Quick Edit by GarmeVia palette for the current selection.\n\n" +
                "For line objects, editable line-group properties are shown when they are selected in Properties.",
                "QEDIT",
                "Palette"));

            source.Items.Add(CreateButton(
                "Property Palette",
                "Open or refresh the tabbed Property Palette for the current selection. " +
                "Shows configurable tabs and groups (General, Design, Operating, Line, Spec, …).",
                "PPROP",
                "PropertyPalette"));

            // The row break starts a new row, which puts the settings and numbering buttons below
            // the two palette buttons.
            source.Items.Add(new RibbonRowBreak());

            source.Items.Add(CreateButton(
                "Palette Settings",
                "Configure the Property Palette tabs, groups, and properties for the selected Plant 3D class or family.",
                "PPROPCONFIG",
                "PaletteSettings"));

            source.Items.Add(CreateButton(
                "Number",
                "Set the Number property on picked objects, starting from the value you enter and incrementing by 1 for each next object.",
                "QEDITNUMBER",
                "Number"));

            source.Items.Add(CreateButton(
                "OPC Number",
                "Set the ConnectorNumber property on picked off-page connectors, starting from the value you enter and incrementing by 1 for each next connector.",
                "QEDITOPCNUMBER",
                "OpcNumber"));

            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Button Ids get a "Plant3DQuickEdit_" prefix, so "Palette" becomes
        /// "Plant3DQuickEdit_Palette".
        /// </summary>
        private static RibbonButton CreateButton(string text, string tooltip, string command, string id)
        {
            return new RibbonButton
            {
                Text = text,
                ToolTip = tooltip,
                Id = $"Plant3DQuickEdit_{id}",
                CommandHandler = new RelayCommand("_" + command + " "),
                ShowText = true,
                Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Vertical
            };
        }
    }
}
