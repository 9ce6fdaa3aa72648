/*
 * Adds a ribbon panel with three buttons that run the data manager commands. AddPanel only
 * subscribes to the application's idle event, and the idle handler unsubscribes itself before
 * building anything. It then stops if there is no ribbon or if a panel with the same id already
 * sits on any tab. Otherwise it reuses or creates the tab and adds the panel, and each button's
 * handler sends its command string to the active document.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace Plant3DDataManager.Ribbon
{
    /// <summary>
    /// Runs a fixed command string; CanExecute is always true and CanExecuteChanged is never
    /// raised, so the button is never disabled.
    /// </summary>
    internal class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly string _command;
        public RelayCommand(string command) { _command = command; }

        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter)
        {
            // Nothing runs when no document is active; the flags activate the document and echo
            // the command.
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(_command, true, false, true);
        }
    }

    /// <summary>
    /// The standalone Data Manager panel, added when the toolkit host (which builds its own ribbon)
    /// is not loaded.
    /// </summary>
    public static class RibbonSetup
    {
        private const string TabId = "GarmeVia_Tab";
        private const string PanelId = "Plant3DDataManager_Panel";

        public static void AddPanel()
        {
            // The ribbon may not exist yet during load, so the panel is built on the first idle.
            Application.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes this handler run on one idle only, including when it
            // returns early below.
            Application.Idle -= OnIdle;
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return;

            // An existing panel with this id on any tab stops a second copy from being added.
            foreach (RibbonTab tab in ribbon.Tabs)
                foreach (RibbonPanel panel in tab.Panels)
                    if (panel.Source?.Id == PanelId) return;

            // An existing tab with this id is shared; a new one is created only when none is
            // found.
            var targetTab = ribbon.FindTab(TabId);
            if (targetTab == null)
            {
                targetTab = new RibbonTab { Title = "GarmeVia", Id = TabId };
                ribbon.Tabs.Add(targetTab);
            }

            var source = new RibbonPanelSource { Title = "Data Manager", Id = PanelId };
            source.Items.Add(CreateButton("Data Manager", "Open the project data grid as a docked palette.", "P3DDATAMANAGER", "DataManager"));
            source.Items.Add(CreateButton("Pipeline Groups", "Open the 3D pipeline groups in the Data Manager palette.", "P3DPIPELINEGROUPS", "PipelineGroups"));
            source.Items.Add(CreateButton("Find Counterpart", "Find the P&ID or 3D component with the selected object's tag.", "P3DCROSSNAV_FIND", "CrossNavigation"));
            targetTab.Panels.Add(new RibbonPanel { Source = source });
        }

        /// <summary>
        /// Ids get a common prefix; the leading underscore and trailing space are added to the
        /// command, and the space ends it when it is sent to the command line.
        /// </summary>
        private static RibbonButton CreateButton(string text, string tooltip, string command, string id)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ToolTip = tooltip,
                Id = "Plant3DDataManager_" + id,
                CommandHandler = new RelayCommand("_" + command + " "),
                ShowText = true,
                Size = RibbonItemSize.Standard,
            };
            btn.Orientation = System.Windows.Controls.Orientation.Vertical;
            return btn;
        }
    }
}
