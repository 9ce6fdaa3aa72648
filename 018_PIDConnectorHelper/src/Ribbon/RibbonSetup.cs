/*
 * Adds a ribbon panel with one button that runs an AutoCAD command. AddTab only subscribes to
 * Application.Idle; the first idle event unsubscribes the handler and builds the panel, returning
 * early if there is no ribbon or a panel with the same id is already on a tab. The panel goes onto
 * a tab found by id or created on demand, and the button's RelayCommand sends its command text to
 * the active document.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace PIDConnectorHelper.Ribbon
{
    /// <summary>
    /// Wraps a command string as an ICommand that can always execute; CanExecuteChanged ignores
    /// handlers because that answer never changes.
    /// </summary>
    internal class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly string _command;
        public RelayCommand(string command) { _command = command; }
        
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter)
        {
            // Does nothing when no document is active. Otherwise the text goes to the active
            // document's command line with activate true, wrapUpInactiveDoc false and echo true.
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command, true, false, true);
        }
    }
    
    public static class RibbonSetup
    {
        private const string TabId = "GarmeVia_Tab";
        private const string PanelId = "PIDConnectorHelper_Panel";

        public static void AddTab()
        {
            Application.Idle += OnIdle;
        }
        
        private static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing comes first, so the handler runs once even when it returns early
            // below.
            Application.Idle -= OnIdle;
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;
            
            // Checks every panel on every tab, so a second load does not add a duplicate panel.
            foreach (RibbonTab tab in ribbon.Tabs)
                foreach (RibbonPanel panel in tab.Panels)
                    if (panel.Source?.Id == PanelId) return;
            
            var targetTab = GetOrCreateToolkitTab(ribbon);

            var source = new RibbonPanelSource
            {
                Title = "P&ID Connectors",
                Id    = PanelId
            };
            
            source.Items.Add(CreateButton(
                "OPC Manager",
                "Open the Off-Page Connector Manager as a docked palette.\n\n" +
                "Use this to find drawings by DWG, review unconnected OPCs, and connect or disconnect off-page connector pairs. The palette can be docked, auto-hidden, or floated like the Data Manager.",
                "PIDMANAGER",
                "OpcManager"));

            targetTab.Panels.Add(new RibbonPanel { Source = source });
        }
        
        private static RibbonTab GetOrCreateToolkitTab(RibbonControl ribbon)
        {
            // A tab with this id is reused if it exists, so other panels that share the tab are
            // kept.
            RibbonTab existing = ribbon.FindTab(TabId);
            if (existing != null) return existing;
            
            var tab = new RibbonTab
            {
                Title = "GarmeVia",
                Id = TabId
            };
            
            ribbon.Tabs.Add(tab);
            return tab;
        }
        
        private static RibbonButton CreateButton(string text, string tooltip, string command, string id)
        {
            var btn = new RibbonButton
            {
                Text             = text,
                ToolTip          = tooltip,
                Id               = "PIDConnectorHelper_" + id,
                CommandHandler   = new RelayCommand("_" + command + " "),
                ShowText         = true,
                Size             = RibbonItemSize.Standard,
            };
            btn.Orientation = System.Windows.Controls.Orientation.Vertical;
            return btn;
        }
    }
}
