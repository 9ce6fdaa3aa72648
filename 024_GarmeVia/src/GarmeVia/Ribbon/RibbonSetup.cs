/*
 * Builds the suite's tab in the AutoCAD Plant 3D ribbon and keeps it matched to the active
 * drawing, the license and several saved catalogs. AddRibbon hooks document and system-variable
 * events and defers Build to the next Idle. Build strips every panel with an owned id, recreates
 * the panels and split menus, and records their buttons and commands in shared static lists. Most
 * events only set a flag and attach a one-shot Idle handler, so a burst of events collapses into
 * one pass. UpdateRibbonState sets visibility by project part and enablement by license, and the
 * nested classes draw every icon as vector art.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaGeometry = System.Windows.Media.Geometry;
using MediaPen = System.Windows.Media.Pen;
using MediaImageSource = System.Windows.Media.ImageSource;
using MediaPoint = System.Windows.Point;
using MediaRect = System.Windows.Rect;
using MediaDrawingImage = System.Windows.Media.DrawingImage;
using MediaPenLineCap = System.Windows.Media.PenLineCap;
using MediaPenLineJoin = System.Windows.Media.PenLineJoin;

namespace GarmeVia.Ribbon
{
    /// <summary>
    /// All state is static and lasts for the application session. Build clears and refills the
    /// registration lists and reassigns the cached item fields. The flags that guard catalog and
    /// register subscriptions survive rebuilds, so each of those events is hooked once. Shutdown
    /// removes the document, system-variable and Idle handlers and resets the queue flags, so later
    /// queue calls subscribe afresh.
    /// </summary>
    public static class RibbonSetup
    {
        /// <summary>
        /// Every lookup of the tab goes through FindTab with this id: Build, EnsureTabPresent and
        /// ActivateCableTrayRibbon. An existing tab is reused rather than duplicated only when its
        /// id matches exactly.
        /// </summary>
        private const string TabId = "GarmeVia_Tab";
        /// <summary>
        /// These set how long the watchdog keeps checking after the latest document event and how
        /// far apart its checks are. With 10 s and 250 ms, one event gives at most about 40 checks.
        /// A check only happens when an Idle event arrives after the interval has passed.
        /// </summary>
        private static readonly TimeSpan TabWatchdogWindow = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan TabWatchdogInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Every item whose IsEnabled follows the license: buttons and menu items built with
        /// requiresLicense, plus several split menus. Build clears the list before recreating
        /// items, so it never holds buttons of a discarded ribbon. UpdateRibbonState sets each
        /// entry's IsEnabled to the current license result.
        /// </summary>
        private static readonly List<RibbonCommandItem> LicenseSensitiveButtons = new List<RibbonCommandItem>();
        /// <summary>
        /// Every RelayCommand handed to Button or MenuItem, whether default or supplied by the
        /// caller. UpdateRibbonState calls RaiseCanExecuteChanged on each, so the ribbon re-queries
        /// their checks.
        /// </summary>
        private static readonly List<RelayCommand> RibbonCommands = new List<RelayCommand>();
        /// <summary>
        /// Commands behind menu items that run an in-process action instead of a command string.
        /// Each list is cleared and refilled by its own Populate method. UpdateRibbonState raises
        /// CanExecuteChanged on the validator and color-rule lists.
        /// </summary>
        private static readonly List<ActionRelayCommand> ValidatorViewCommands = new List<ActionRelayCommand>();
        private static readonly List<ActionRelayCommand> ColorRulesCommands = new List<ActionRelayCommand>();
        private static readonly List<ActionRelayCommand> DrawingListCommands = new List<ActionRelayCommand>();
        private static readonly List<ActionRelayCommand> DrawingFrameCommands = new List<ActionRelayCommand>();
        /// <summary>
        /// Panels whose visibility depends on the active drawing's project part. Build assigns
        /// them, and UpdateRibbonState falls back to FindPanel by source id while a reference is
        /// still null.
        /// </summary>
        private static RibbonPanel _connectorsPanel;
        private static RibbonPanel _pipingPanel;
        private static RibbonPanel _clipperPanel;
        private static RibbonPanel _cableTrayPanel;
        /// <summary>
        /// The Create Drawing menu and its three items. BuildDeliveryPanel resets all four to null
        /// first. They stay null when the drawing register UI is disabled, and
        /// UpdateDrawingMenuState then skips them.
        /// </summary>
        private static RibbonMenuItem _pidDrawingMenuItem;
        private static RibbonMenuItem _orthoDrawingMenuItem;
        private static RibbonMenuItem _plant3DDrawingMenuItem;
        private static RibbonSplitButton _createDrawingMenu;
        private static RibbonSplitButton _numberingMenu;
        private static RibbonSplitButton _adminToolsMenu;
        /// <summary>
        /// The Admin Tools entries, both shown only in P&amp;ID drawings. SetAdminToolsCurrent
        /// chooses between them using the remembered per-project preference.
        /// </summary>
        private static RibbonMenuItem _pidPaletteBuilderMenuItem;
        private static RibbonMenuItem _symbolBrowserMenuItem;
        private static RibbonButton _tagAuditButton;
        /// <summary>
        /// Data Bridge entries toggled by UpdateRibbonState. The warning item and the setup item
        /// open the same command, and exactly one of the two is visible at a time, decided by
        /// ShouldShowDataBridgeWarning.
        /// </summary>
        private static RibbonMenuItem _dataBridgeWarningButton;
        private static RibbonMenuItem _dataBridgeSetupButton;
        private static RibbonMenuItem _dataBridgeDataSourcesButton;
        /// <summary>
        /// _installLicenseKeyButton is hidden once a valid license exists. _pipelineManagerButton
        /// is shown only for Piping drawings.
        /// </summary>
        private static RibbonButton _installLicenseKeyButton;
        private static RibbonButton _pipelineManagerButton;
        /// <summary>
        /// Split menus whose items are rebuilt from saved catalogs. The Idle refresh handlers
        /// repopulate them in place through these references.
        /// </summary>
        private static RibbonSplitButton _dataValidatorMenu;
        private static RibbonSplitButton _colorRulesMenu;
        /// <summary>
        /// _colorRulesEventsHooked keeps the two color-rule events subscribed only once per
        /// session. _colorRulesMenuRefreshQueued collapses any number of those events into one
        /// repopulation on the next Idle.
        /// </summary>
        private static bool _colorRulesEventsHooked;
        private static bool _colorRulesMenuRefreshQueued;
        private static RibbonSplitButton _drawingListMenu;
        private static RibbonSplitButton _drawingFrameMenu;
        /// <summary>
        /// Read by BuildEditingPanel. Both are true, so Assign and Tag Settings are always added.
        /// </summary>
        private static readonly bool ShowAssignTagButton = true;
        private static readonly bool ShowTagPropertiesButton = true;
        /// <summary>
        /// True while the three DocumentManager handlers are attached. HookDocumentEvents checks it
        /// and Shutdown clears it.
        /// </summary>
        private static bool _eventsHooked;
        /// <summary>
        /// For the rebuild after a workspace switch, the queued flag keeps one Idle handler
        /// attached. The pass counter holds how many Idle events must still pass before Build runs.
        /// </summary>
        private static bool _workspaceRebuildQueued;
        private static int _workspaceRebuildIdlePassesRemaining;
        /// <summary>
        /// True while OnRibbonStateIdle is subscribed, so repeated requests before the next Idle
        /// produce one UpdateRibbonState.
        /// </summary>
        private static bool _stateUpdateQueued;
        /// <summary>
        /// Watchdog state: whether its Idle handler is attached, the UTC time after which it stops,
        /// and the earliest UTC time of the next check.
        /// </summary>
        private static bool _tabWatchdogQueued;
        private static DateTime _tabWatchdogDeadline;
        private static DateTime _tabWatchdogNextCheck;
        /// <summary>
        /// Source ids of panels removed from every ribbon tab before a rebuild, matched
        /// case-insensitively. The list includes ids Build never creates here, such as the per-tool
        /// panel ids at the end. A panel carrying any of these ids is removed from whichever tab
        /// holds it.
        /// </summary>
        private static readonly string[] OwnedPanelIds =
        {
            "GarmeVia_Editing",
            "GarmeVia_Piping",
            "GarmeVia_CableTray",
            "GarmeVia_Clipper",
            "GarmeVia_Modeling",
            "GarmeVia_DataControl",
            "GarmeVia_Delivery",
            "GarmeVia_Setup",
            "GarmeVia_Tags",
            "GarmeVia_QuickEdit",
            "GarmeVia_Connectors",
            "GarmeVia_PipeSpecs",
            "GarmeVia_ColorRules",
            "GarmeVia_DataManager",
            "GarmeVia_Drawings",
            "GarmeVia_Revisions",
            "GarmeVia_Isometrics",
            "GarmeVia_WeldManager",
            "GarmeVia_DataBridge",
            "GarmeVia_Utilities",
            "AssigntagExtended_Panel",
            "Plant3DQuickEdit_Panel",
            "PIDConnectorHelper_Panel",
            "Plant3DDataBridge_Panel",
            "Plant3DDataManager_Panel",
            "Plant3DUtilities_Panel"
        };
        /// <summary>
        /// Each hooked flag guards one catalog subscription, so repeated Builds don't stack
        /// handlers. Each refresh-queued flag collapses that catalog's events into one repopulation
        /// per Idle.
        /// </summary>
        private static bool _validatorCatalogHooked;
        private static bool _validatorMenuRefreshQueued;
        private static bool _drawingListCatalogHooked;
        private static bool _drawingListMenuRefreshQueued;
        private static bool _drawingRegisterEventsHooked;
        /// <summary>
        /// Entry point for showing the tab. It hooks document and workspace events at once and
        /// builds on the next Idle. force makes Build rebuild even when the tab already holds
        /// toolkit panels. Each call adds its own Idle handler, so every call leads to one Build.
        /// </summary>
        public static void AddRibbon(bool force = false)
        {
            // Both hook methods can be called repeatedly. HookDocumentEvents checks _eventsHooked,
            // and HookWorkspaceEvents removes its handler before adding it. The forced rebuild
            // that follows a theme change therefore doesn't double the subscriptions.
            HookDocumentEvents();
            HookWorkspaceEvents();
            // Build on the first idle, once startup has finished assembling the ribbon.
            void OnIdle(object sender, EventArgs e)
            {
                // The handler unsubscribes itself before doing any work, so it runs on exactly one
                // Idle even if Build throws.
                AcApp.Idle -= OnIdle;
                Build(force);
                // Visibility and license state are applied on a later Idle, once the new panels
                // exist. Build itself sets initial visibility only for a few panels.
                QueueRibbonStateUpdate();
            }
            AcApp.Idle += OnIdle;
        }
        /// <summary>
        /// Rebuilds the tab. It returns unchanged when there is no ribbon yet, or when the tab
        /// already has toolkit panels and force is false. Otherwise it removes owned panels from
        /// every tab, reuses or creates the tab, clears the registration lists, and adds eight
        /// panels in display order.
        /// </summary>
        private static void Build(bool force)
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            // With no ribbon control yet, nothing is built. A later call, such as a watchdog check
            // or a forced workspace rebuild, tries again.
            if (ribbon == null) return;

            RibbonTab tab = ribbon.FindTab(TabId);
            // Example: a document switch leads to EnsureTabPresent, which calls Build(false). If
            // the tab still has a panel id starting with GarmeVia_, nothing is rebuilt. A theme or
            // workspace change passes force and always rebuilds.
            if (tab != null && !force && HasToolkitPanels(tab)) return;

            // Owned panels are removed from all tabs, not only this one. Panels with the same ids
            // on other tabs are cleared too, and a reused tab keeps only panels that aren't owned.
            RemoveOwnedPanels(ribbon);

            // IconFactory reads the outline brush when it creates an icon, so the theme has to be
            // refreshed before any icon of this build is drawn.
            IconPalette.RefreshTheme();
            if (tab == null)
                tab = new RibbonTab { Title = "GarmeVia", Id = TabId };
            // A tab found by FindTab is already in Tabs; this check keeps it from being added
            // twice.
            if (!ribbon.Tabs.Contains(tab))
                ribbon.Tabs.Add(tab);
            // Items of the previous build are dropped from these lists before the new panels
            // register theirs. License and CanExecute updates then reach only the current ribbon.
            LicenseSensitiveButtons.Clear();
            RibbonCommands.Clear();
            ValidatorViewCommands.Clear();
            ColorRulesCommands.Clear();
            DrawingListCommands.Clear();
            DrawingFrameCommands.Clear();
            // Each hook method sets its own flag, so these calls subscribe only during the first
            // Build of the session.
            HookValidatorCatalogEvents();
            HookColorRulesEvents();
            HookDrawingListCatalogEvents();
            HookDrawingRegisterEvents();

            // The title is set again when an existing tab is reused.
            tab.Title = "GarmeVia";
            // Panels appear left to right in the order they are added. The P&ID, 3D, cable tray
            // and clipper panels are kept in fields, so UpdateRibbonState can show and hide them
            // per drawing.
            tab.Panels.Add(BuildEditingPanel());
            _connectorsPanel = BuildConnectorsPanel();
            tab.Panels.Add(_connectorsPanel);
            _pipingPanel = BuildPipingPanel();
            tab.Panels.Add(_pipingPanel);
            _cableTrayPanel = BuildCableTrayPanel();
            tab.Panels.Add(_cableTrayPanel);
            _clipperPanel = BuildClipperPanel();
            tab.Panels.Add(_clipperPanel);
            tab.Panels.Add(BuildDataControlPanel());
            tab.Panels.Add(BuildDeliveryPanel());
            tab.Panels.Add(BuildSetupPanel());
            // Context help is attached to each direct item of every panel on this tab. For the
            // cable tray panel, the direct items include the row panels built by AddButtonRows.
            foreach (RibbonPanel panel in tab.Panels)
                foreach (RibbonItem item in panel.Source.Items)
                    Plant3DToolkit.UI.RibbonContextHelp.Attach(item);
            // Reduce any panel titled after the suite to a single user guide button.
            foreach (RibbonTab existingTab in ribbon.Tabs)
            {
                // This walks every tab, this one included. The suite's own panels carry other
                // titles, such as "Editing", so only panels titled exactly "GarmeVia" match, under
                // ordinal case-sensitive comparison.
                foreach (RibbonPanel panel in existingTab.Panels)
                {
                    RibbonPanelSource source = panel.Source;
                    if (source != null && string.Equals(source.Title, "GarmeVia", StringComparison.Ordinal))
                    {
                        // A new guide button is made for each matching panel. It is built with
                        // requiresLicense false, so it stays enabled without a license, though its
                        // command still enters RibbonCommands.
                        RibbonButton guide = Button("User\nGuide", "P3DUTIL_USERGUIDE",
                            "GarmeVia User Guide",
                            "Open the guide with a walkthrough of every tool.",
                            "user-guide", RibbonItemSize.Large, null, false);
                        Plant3DToolkit.UI.RibbonContextHelp.Attach(guide);
                        // The panel's previous items are discarded, and the guide button becomes
                        // its only item.
                        source.Items.Clear();
                        source.Items.Add(guide);
                    }
                }
            }
        }

        /// <summary>
        /// Public trigger for other modules. It queues a state update and a drawing-list
        /// repopulation, each on the next Idle and each merged with any request already queued.
        /// </summary>
        public static void RefreshState()
        {
            QueueRibbonStateUpdate();
            QueueDrawingListMenuRefresh();
        }

        /// <summary>
        /// True when any panel's source id starts with "GarmeVia_", ignoring case. A tab holding
        /// only the older ids from OwnedPanelIds, such as "Plant3DUtilities_Panel", counts as empty
        /// and is rebuilt.
        /// </summary>
        private static bool HasToolkitPanels(RibbonTab tab)
        {
            return tab.Panels.Any(panel =>
                panel.Source?.Id != null &&
                panel.Source.Id.StartsWith("GarmeVia_", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes owned panels from every tab by source id, ignoring case. Panels whose source or
        /// id is null are kept.
        /// </summary>
        private static void RemoveOwnedPanels(RibbonControl ribbon)
        {
            HashSet<string> ownedIds = OwnedPanelIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                // Walking from the last index down keeps the earlier indices valid after RemoveAt.
                // A forward loop would skip the panel that slides into a removed slot.
                for (int i = tab.Panels.Count - 1; i >= 0; i--)
                {
                    string panelSourceId = tab.Panels[i].Source?.Id;
                    if (panelSourceId != null && ownedIds.Contains(panelSourceId))
                        tab.Panels.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The Editing panel holds Assign, Quick Properties, the Numbering menu and the Tag
        /// Settings menu. Numbering is cached because UpdateRibbonState shows it only in P&amp;ID
        /// drawings.
        /// </summary>
        private static RibbonPanel BuildEditingPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Editing", Id = "GarmeVia_Editing" };
            if (ShowAssignTagButton)
                source.Items.Add(Button("Assign", "ATX_ASSIGN", "Open Assign Tag Extended for the selected object.", "Use this for tag fields and configured extra properties in one form.", "tag-assign", RibbonItemSize.Large));
            source.Items.Add(Button("Quick\nProperties", "QEDIT", "Open the Plant3D Quick Properties palette.", "Edit selected Plant 3D or P&ID object properties, including editable line-group properties for line selections.", "quick-properties", RibbonItemSize.Large));
            _numberingMenu = NumberingMenu();
            source.Items.Add(_numberingMenu);
            if (ShowTagPropertiesButton)
                source.Items.Add(TagSettingsMenu());
            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Split button whose face follows the item last chosen. Unlike the CommandMenu menus, the
        /// menu itself isn't added to LicenseSensitiveButtons; only its two items are, through
        /// MenuItem.
        /// </summary>
        private static RibbonSplitButton TagSettingsMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Tag\nSettings",
                Id = "GarmeVia_tag-settings_menu",
                ToolTip = "Tag settings\n\nConfigure visible tag fields or toggle native Assign Tag takeover.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("tag-settings", 16),
                LargeImage = IconFactory.Create("tag-settings", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            // IsSplit separates the face from the drop-down arrow. Synchronizing with the current
            // item, by image, makes the face show the item last picked.
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;

            RibbonMenuItem visibleFields = MenuItem("Visible Fields...", "ATX_CONFIG",
                "Configure Assign Tag fields.",
                "Choose the fields shown in Assign Tag and reviewed by the audit.",
                "tag-settings");
            menu.Items.Add(visibleFields);
            menu.Items.Add(MenuItem("Native Takeover", "ATX_TAKEOVER",
                "Toggle native Assign Tag takeover.",
                "When enabled, Plant 3D's native Assign Tag command opens GarmeVia Assign Tag for this project.",
                "tag-takeover"));
            // Visible Fields is the face item until the user picks another.
            menu.Current = visibleFields;
            return menu;
        }
        /// <summary>
        /// Numbering split menu with four commands. Through CommandMenu it opens on Assign Next and
        /// doesn't follow later picks.
        /// </summary>
        private static RibbonSplitButton NumberingMenu()
        {
            return CommandMenu("Numbering", "numbering", "tag-next",
                MenuItem("Assign Next", "ATX_ASSIGNNEXT",
                    "Auto-assign the next available tag number.",
                    "Pick objects one after another; each gets the lowest available number for its tag prefix.",
                    "tag-next"),
                MenuItem("Renumber", "ATX_RENUMBER",
                    "Safely replace existing tag numbers.",
                    "Select objects once; GarmeVia clears each current number and assigns the next available value, restoring the old value if assignment fails.",
                    "tag-clear"),
                MenuItem("Nozzle Number", "QEDITNUMBER",
                    "Number selected nozzles.",
                    "Set the Number property on picked objects, starting from the value you enter and incrementing by 1 for each next object.",
                    "number-nozzle"),
                MenuItem("OPC Number", "QEDITOPCNUMBER",
                    "Number off-page connectors.",
                    "Set the ConnectorNumber property on picked off-page connectors, starting from the value you enter and incrementing by 1 for each next connector.",
                    "number-opc"));
        }
        /// <summary>
        /// P&amp;ID panel of off-page connector tools. UpdateRibbonState shows it only for drawings
        /// of the P&amp;ID project part.
        /// </summary>
        private static RibbonPanel BuildConnectorsPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "P&ID", Id = "GarmeVia_Connectors" };
            source.Items.Add(Button("OPC Manager", "PIDMANAGER", "Open the Off-Page Connector Manager.", "Search by DWG, review unconnected off-page connectors, and connect or disconnect connector pairs.", "connector-manager", RibbonItemSize.Large));
            source.Items.Add(Button("OPC\nOverview", "P3DOPCOVERVIEW", "Open OPC Overview.", "Review unconnected off-page connectors, visualize drawing-to-drawing OPC flow, open DWGs, and export the visual view to an interactive HTML file.", "connector-overview", RibbonItemSize.Large));
            source.Items.Add(Button("Linked P&ID\nPublish", "GARMEVIA_LINKEDPIDPUBLISH", "Publish P&ID drawings with optional OPC links.", "Use AutoCAD Publish for sheet lists, DSD files and PDF settings; optionally link paired off-page connectors after publishing.", "pdf-organizer", RibbonItemSize.Large));
            return new RibbonPanel { Source = source };
        }
        /// <summary>
        /// The setup and data-sources items get custom handlers. Their CanExecute also asks whether
        /// the configuration files can be opened or edited. UpdateRibbonState switches between the
        /// warning and setup items, which both send P3DBRIDGE_CONFIG.
        /// </summary>
        private static RibbonSplitButton DataBridgeMenu()
        {
            RibbonMenuItem lookup = MenuItem("Choose Data", "P3DBRIDGE_LOOKUP", "Populate selected components from external data.", "Filter configured external rows, choose one result, preview the mappings, and apply it to compatible selected components.", "bridge-lookup");
            // The warning and setup items share a command, but their icon keys keep their ids
            // apart. The ids are GarmeVia_bridge-warning_P3DBRIDGE_CONFIG_menuitem and
            // GarmeVia_bridge-setup_P3DBRIDGE_CONFIG_menuitem.
            _dataBridgeWarningButton = MenuItem("Setup !", "P3DBRIDGE_CONFIG", "Data Bridge setup is missing or unavailable.", "Click to see why GarmeVia cannot access Plant3DDataBridge.json and optionally create a new setup file. Creating this file is normally an administrator task.", "bridge-warning");
            // requiresLicense is false, so this item stays out of LicenseSensitiveButtons.
            // UpdateRibbonState sets its IsEnabled from the license and setup access instead, and
            // the handler's CanExecute checks both.
            _dataBridgeSetupButton = MenuItem("Setup...", "P3DBRIDGE_CONFIG", "Configure External Data Bridge.", "Set data sources, class filters, conditions, and property mappings.", "bridge-setup", false,
                new RelayCommand("P3DBRIDGE_CONFIG ", delegate { return ToolkitLicense.HasValidLicense() && CanOpenDataBridgeSetup(); }, true));
            _dataBridgeDataSourcesButton = MenuItem("Data Sources...", "P3DBRIDGE_DATASOURCES", "Add or edit Data Bridge data sources.", "Open the data source setup directly to add Excel, SQLite, SQL Server, or OData sources and preview their rows.", "bridge-sources", false,
                new RelayCommand("P3DBRIDGE_DATASOURCES ", delegate { return ToolkitLicense.HasValidLicense() && CanEditDataBridgeSetup(); }, true));
            // The three state-dependent items come after the separator. The face opens on Choose
            // Data, the first menu item.
            return CommandMenu("Data\nBridge", "data-bridge", "bridge-lookup",
                lookup,
                MenuItem("Sync Current Drawing", "P3DBRIDGE_SYNC", "Run External Data Bridge sync.", "Apply configured mappings from the external data source to the active drawing.", "sync"),
                MenuItem("Sync All Open", "P3DBRIDGE_SYNCOPEN", "Sync all open DWG drawings.", "Activate each open drawing, zoom all, save, run External Data Bridge sync, then save again.", "sync-open"),
                new RibbonSeparator(),
                _dataBridgeSetupButton,
                _dataBridgeDataSourcesButton,
                _dataBridgeWarningButton);
        }
        /// <summary>
        /// Data Manager and PipeLine Manager take custom handlers that check only the license.
        /// requiresLicense keeps its default of true, so both are still added to
        /// LicenseSensitiveButtons.
        /// </summary>
        private static RibbonPanel BuildDataControlPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Data & Control", Id = "GarmeVia_DataControl" };
            source.Items.Add(Button("Data\nManager", "P3DDATAMANAGER", "Open Plant3D Data Manager.", "View project rows, filter families, choose editable fields, edit values directly, and optionally zoom to selected components.", "data-manager", RibbonItemSize.Large,
                new RelayCommand("P3DDATAMANAGER ", ToolkitLicense.HasValidLicense)));
            // Cached so UpdateRibbonState can show it only in Piping drawings. Tag Audit is cached
            // the same way for P&ID drawings.
            _pipelineManagerButton = Button("PipeLine\nManager", "P3DPIPELINEGROUPS", "Open the PipeLine Manager.", "View and edit P3dLineGroup rows, apply user or admin views, select multiple pipeline groups, and create Quick Isos by line number.", "pipeline-groups", RibbonItemSize.Large,
                new RelayCommand("P3DPIPELINEGROUPS ", ToolkitLicense.HasValidLicense));
            source.Items.Add(_pipelineManagerButton);
            _tagAuditButton = Button("Tag\nAudit", "ATX_TAGAUDIT", "Review tags in the active drawing or across the P&ID project.", "Use the Active Drawing and Project tabs to find issues and move directly from project totals to row-level fixes.", "tag-audit", RibbonItemSize.Large);
            source.Items.Add(_tagAuditButton);
            _dataValidatorMenu = DataValidatorMenu();
            source.Items.Add(_dataValidatorMenu);
            source.Items.Add(DataBridgeMenu());
            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Validator split menu. Its items come from the saved view catalog and are rebuilt by
        /// PopulateDataValidatorMenu whenever that catalog changes.
        /// </summary>
        private static RibbonSplitButton DataValidatorMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Data\nValidator",
                Id = "GarmeVia_data-validator_menu",
                ToolTip = "Data Validator\n\nOpen the validator or run a saved local/shared validator view directly.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("data-validator", 16),
                LargeImage = IconFactory.Create("data-validator", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            // The menu itself follows the license, and each view item's command also checks it
            // through CanExecute.
            LicenseSensitiveButtons.Add(menu);
            PopulateDataValidatorMenu(menu);
            return menu;
        }

        /// <summary>
        /// Rebuilds the items: an Open entry, one entry per saved view in catalog order, and a
        /// disabled placeholder when there are none. The old commands are dropped together with the
        /// old items.
        /// </summary>
        private static void PopulateDataValidatorMenu(RibbonSplitButton menu)
        {
            menu.Items.Clear();
            ValidatorViewCommands.Clear();

            RibbonMenuItem openPalette = ValidatorViewMenuItem(
                "Data\nValidator",
                "GarmeVia_data-validator_open",
                "Open the full Data Validator setup.",
                () => Plant3DDataValidator.UI.DataValidatorPaletteManager.GetOrCreate());
            menu.Items.Add(openPalette);

            // The catalog is reloaded on every repopulation, so the list includes views saved
            // since the last build.
            IReadOnlyList<Plant3DDataValidator.Core.ValidatorViewEntry> views =
                Plant3DDataValidator.Core.ValidatorSelectionStore.LoadCatalog();
            for (int i = 0; i < views.Count; i++)
            {
                Plant3DDataValidator.Core.ValidatorViewEntry entry = views[i];
                // Path and origin are captured per item, so each lambda opens the view it was
                // built for.
                string path = entry.FilePath;
                Plant3DDataValidator.Core.ValidatorViewOrigin origin = entry.Origin;
                // Ids combine position and origin. For example, the third view gets
                // "GarmeVia_data-validator-view-2-" followed by the origin's enum name, so an id
                // changes when the catalog order changes.
                menu.Items.Add(ValidatorViewMenuItem(
                    entry.DisplayName,
                    "GarmeVia_data-validator-view-" + i + "-" + origin,
                    "Load and run this " + entry.OriginLabel.ToLowerInvariant() + " validator view.",
                    () => Plant3DDataValidator.UI.DataValidatorPaletteManager.OpenSavedView(path, origin)));
            }

            // With no saved views, the menu still offers Open plus a disabled hint item.
            if (views.Count == 0)
            {
                menu.Items.Add(new RibbonMenuItem
                {
                    Text = "No saved validator views",
                    Id = "GarmeVia_data-validator-no-views",
                    ToolTip = "Create and save a selection in Data Validator first.",
                    ShowText = true,
                    ShowImage = false,
                    IsEnabled = false
                });
            }

            // The face is reset to Open on every repopulation, whichever view was chosen last.
            menu.Current = openPalette;
            Plant3DToolkit.UI.RibbonContextHelp.Attach(menu);
        }

        /// <summary>
        /// Wraps an action in an ActionRelayCommand gated by the license. It registers the command
        /// in ValidatorViewCommands so license changes re-query it. initializeToolkit is passed
        /// through unchanged.
        /// </summary>
        private static RibbonMenuItem ValidatorViewMenuItem(
            string text,
            string id,
            string tooltip,
            Action action,
            bool initializeToolkit = false)
        {
            ActionRelayCommand command = new ActionRelayCommand(
                action,
                ToolkitLicense.HasValidLicense,
                initializeToolkit);
            ValidatorViewCommands.Add(command);
            return new RibbonMenuItem
            {
                Text = text,
                Id = id,
                CommandHandler = command,
                ToolTip = tooltip,
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("data-validator", 16),
                LargeImage = IconFactory.Create("data-validator", 32)
            };
        }

        /// <summary>
        /// Subscribes to catalog changes once per session. The handler only queues a refresh, so no
        /// ribbon work happens inside the event itself.
        /// </summary>
        private static void HookValidatorCatalogEvents()
        {
            if (_validatorCatalogHooked)
                return;

            Plant3DDataValidator.Core.ValidatorSelectionStore.CatalogChanged += delegate
            {
                QueueValidatorMenuRefresh();
            };
            _validatorCatalogHooked = true;
        }

        /// <summary>
        /// Merges refresh requests: while one is queued, further calls return at once. The queued
        /// handler repopulates on the next Idle.
        /// </summary>
        private static void QueueValidatorMenuRefresh()
        {
            if (_validatorMenuRefreshQueued)
                return;

            _validatorMenuRefreshQueued = true;
            AcApp.Idle += RefreshValidatorMenuOnIdle;
        }

        /// <summary>
        /// Runs once per queued request. It unsubscribes and clears the flag before repopulating,
        /// so an event raised during repopulation queues a new pass.
        /// </summary>
        private static void RefreshValidatorMenuOnIdle(object sender, EventArgs e)
        {
            AcApp.Idle -= RefreshValidatorMenuOnIdle;
            _validatorMenuRefreshQueued = false;
            // The menu is null until the first Build creates it, and then there is nothing to
            // refresh.
            if (_dataValidatorMenu != null)
                PopulateDataValidatorMenu(_dataValidatorMenu);
        }

        /// <summary>
        /// Color Rules split menu, synchronized with its current item. PopulateColorRulesMenu sets
        /// that item to the active color set or to Off.
        /// </summary>
        private static RibbonSplitButton ColorRulesMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Color\nRules",
                Id = "GarmeVia_color-rules_menu",
                ToolTip = "Color Rules\n\nDisplay-only recoloring of 3D Plant objects by a property value. Choose a color set, or switch colors off.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("color-rules", 16),
                LargeImage = IconFactory.Create("color-rules", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            LicenseSensitiveButtons.Add(menu);
            PopulateColorRulesMenu(menu);
            return menu;
        }

        /// <summary>
        /// Rebuilds the items in this order: Off, the saved color sets grouped by origin with a
        /// separator before each group, an optional disabled placeholder, then Settings and Show
        /// Legend. The set whose key is active becomes the face item.
        /// </summary>
        private static void PopulateColorRulesMenu(RibbonSplitButton menu)
        {
            menu.Items.Clear();
            ColorRulesCommands.Clear();

            // Off initializes the color-rules module before switching off, just as the set items
            // do before applying. Settings and Legend send command strings instead.
            RibbonMenuItem off = ColorRulesMenuItem(
                "Color Rules\nOff",
                "GarmeVia_color-rules_off",
                "Switch Color Rules off and show normal colors.",
                () => { ToolkitModules.InitializeColorRules(); Plant3DColorRules.Commands.OffFromRibbon(); });
            menu.Items.Add(off);

            RibbonMenuItem current = null;
            // The active key is read once per repopulation, so the face matches the set that is
            // active at that moment.
            string activeKey = Plant3DColorRules.ColorRuleService.ActiveKey;
            IReadOnlyList<Plant3DColorRules.Core.ColorSetEntry> sets = Plant3DColorRules.Core.ColorSetStore.LoadCatalog();
            Plant3DColorRules.Core.ColorSetOrigin? currentOrigin = null;
            // A separator is added whenever the origin differs from the previous entry. The first
            // entry always gets one, because currentOrigin starts null. Example: origins A, A, B
            // give separator, two items, separator, one item. An unsorted catalog gets a separator
            // at every change of origin.
            foreach (Plant3DColorRules.Core.ColorSetEntry entry in sets)
            {
                if (currentOrigin != entry.Origin)
                {
                    menu.Items.Add(new RibbonSeparator());
                    currentOrigin = entry.Origin;
                }

                // The key is copied per entry and captured by that item's lambda, so each item
                // applies its own set.
                string key = entry.Key;
                // The id hashes the key with StableId, so it stays the same across repopulations
                // whatever the set's position or the key's letter case.
                RibbonMenuItem item = ColorRulesMenuItem(
                    entry.DisplayName,
                    "GarmeVia_color-rules-set-" + StableId(key),
                    "Color by " + entry.Set.PropertyName + " (" + entry.OriginLabel.ToLowerInvariant() + " color set).",
                    () => { ToolkitModules.InitializeColorRules(); Plant3DColorRules.Commands.ApplyFromRibbon(key); });
                menu.Items.Add(item);
                // Keys compare case-insensitively, in line with StableId's upper-casing.
                if (string.Equals(key, activeKey, StringComparison.OrdinalIgnoreCase))
                    current = item;
            }

            // With no saved sets, a separator and a disabled hint follow Off.
            if (sets.Count == 0)
            {
                menu.Items.Add(new RibbonSeparator());
                menu.Items.Add(new RibbonMenuItem
                {
                    Text = "No saved color sets",
                    Id = "GarmeVia_color-rules-no-sets",
                    ToolTip = "Create a color set in Color Rules Settings first.",
                    ShowText = true,
                    ShowImage = false,
                    IsEnabled = false
                });
            }

            // Settings and Legend are gated by the license through ColorRulesMenuItem, like the
            // other entries.
            menu.Items.Add(new RibbonSeparator());
            menu.Items.Add(ColorRulesMenuItem(
                "Settings...",
                "GarmeVia_color-rules_settings",
                "Create and edit color sets.",
                () => SendCommand("RKCOLORRULES_SETTINGS ")));
            menu.Items.Add(ColorRulesMenuItem(
                "Show Legend",
                "GarmeVia_color-rules_legend",
                "Show the value/color legend of the active color set.",
                () => SendCommand("RKCOLORRULES_LEGEND ")));

            // When no saved set matches the active key, including when color rules are off, Off
            // becomes the face item.
            menu.Current = current ?? off;
            Plant3DToolkit.UI.RibbonContextHelp.Attach(menu);
        }

        /// <summary>
        /// Creates a color-rules menu item whose ActionRelayCommand checks the license. The command
        /// is registered in ColorRulesCommands so it can be re-queried.
        /// </summary>
        private static RibbonMenuItem ColorRulesMenuItem(
            string text,
            string id,
            string tooltip,
            Action action)
        {
            ActionRelayCommand command = new ActionRelayCommand(action, ToolkitLicense.HasValidLicense);
            ColorRulesCommands.Add(command);
            return new RibbonMenuItem
            {
                Text = text,
                Id = id,
                CommandHandler = command,
                ToolTip = tooltip,
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("color-rules", 16),
                LargeImage = IconFactory.Create("color-rules", 32)
            };
        }

        /// <summary>
        /// Queues a command string on the active document's command line; with no active document
        /// nothing is sent. The trailing space that callers add acts as Enter. The flags activate
        /// the document, don't wrap up an inactive one, and echo the command.
        /// </summary>
        private static void SendCommand(string command)
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            document?.SendStringToExecute(command, true, false, true);
        }

        /// <summary>
        /// Hooks catalog changes and active-set changes once per session. Both handlers only queue
        /// a repopulation.
        /// </summary>
        private static void HookColorRulesEvents()
        {
            if (_colorRulesEventsHooked)
                return;

            Plant3DColorRules.Core.ColorSetStore.CatalogChanged += delegate { QueueColorRulesMenuRefresh(); };
            Plant3DColorRules.ColorRuleService.ActiveChanged += delegate { QueueColorRulesMenuRefresh(); };
            _colorRulesEventsHooked = true;
        }

        /// <summary>
        /// One Idle repopulation is queued however many events arrive before it, the same as for
        /// the validator menu.
        /// </summary>
        private static void QueueColorRulesMenuRefresh()
        {
            if (_colorRulesMenuRefreshQueued)
                return;

            _colorRulesMenuRefreshQueued = true;
            AcApp.Idle += RefreshColorRulesMenuOnIdle;
        }

        /// <summary>
        /// Unsubscribes and clears the flag before repopulating, so later events queue again.
        /// Nothing is repopulated before the menu exists.
        /// </summary>
        private static void RefreshColorRulesMenuOnIdle(object sender, EventArgs e)
        {
            AcApp.Idle -= RefreshColorRulesMenuOnIdle;
            _colorRulesMenuRefreshQueued = false;
            if (_colorRulesMenu != null)
                PopulateColorRulesMenu(_colorRulesMenu);
        }

        /// <summary>
        /// Its initial visibility is the inverse of the P&amp;ID check, and UpdateRibbonState keeps
        /// it current. Drawings outside both parts, and documents outside a project, therefore
        /// still show it.
        /// </summary>
        private static RibbonPanel BuildClipperPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Clipper", Id = "GarmeVia_Clipper" };
            source.Items.Add(Button("Clipper", "RKCLIPPER", "Isolate a region of your model.", "Draw a box or create one from selected objects, adjust its faces, and save named drawing or project views.", "clipper", RibbonItemSize.Large,
                new RelayCommand("RKCLIPPER ", ToolkitLicense.HasValidLicense)));
            source.Items.Add(CommandMenu("Create\nBox", "clipper-create", "clipper",
                MenuItem("From Selection", "RKCLIPPER_SELECTION", "Create a box around selected model objects.", "Select piping, equipment or reference geometry. Adjust the box clearance and isolate the region in the Clipper palette.", "clipper"),
                MenuItem("Draw Box", "RKCLIPPER_DRAW", "Draw a clipping box directly in the model.", "Pick a first corner, draw the footprint and drag the height up or down. Choose Height for numeric input. Esc retains the previous box.", "clipper"),
                MenuItem("Edit Box Faces", "RKCLIPPER_EDIT", "Move a face of the current box.", "Choose a box face and reposition it in the model. Assign a keyboard shortcut to RKCLIPPER_EDIT in CUI if needed.", "clipper")));
            source.Items.Add(Button("Quick\nViews", "RKCLIPPER_VIEWS", "Open the floating saved-view switcher.", "Switch between saved isolations and assign a color to each view.", "clipper", RibbonItemSize.Large,
                new RelayCommand("RKCLIPPER_VIEWS ", ToolkitLicense.HasValidLicense)));
            // Restore Model has no CanExecute check and requiresLicense is false, so it stays
            // usable without a license.
            source.Items.Add(Button("Restore\nModel", "RKCLIPPER_RESTORE", "Restore the full model display.", "Turn off Clipper isolation and remove its temporary box display.", "clipper-restore", RibbonItemSize.Large,
                new RelayCommand("RKCLIPPER_RESTORE ", null, false), false));
            RibbonPanel panel = new RibbonPanel { Source = source };
            panel.IsVisible = !IsActiveDrawingInProjectPart("PnId");
            return panel;
        }

        /// <summary>
        /// The 3D panel is shown only when the active drawing belongs to the Piping project part.
        /// </summary>
        private static RibbonPanel BuildPipingPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "3D", Id = "GarmeVia_Piping" };
            source.Items.Add(Button("Spec\nBrowser", "P3DSPECBROWSER", "Open Plant3D Spec Browser.", "Search active project spec sheets across component rows, part sizes, item codes, descriptions, and custom spec columns.", "spec-search", RibbonItemSize.Large,
                new RelayCommand("P3DSPECBROWSER ", ToolkitLicense.HasValidLicense)));
            // The leading apostrophe sends P3DSPECBAR as a transparent command, so it can start
            // while another command, such as routing, is active.
            source.Items.Add(Button("Spec\nBar", "P3DSPECBAR", "Open Spec Bar (P3DSPECBAR).", "Choose pipe, valves and fittings from the selected project spec. Insert into an existing pipe or use the selected part while routing.", "spec-quickbar", RibbonItemSize.Large,
                new RelayCommand("'P3DSPECBAR ", ToolkitLicense.HasValidLicense)));
            source.Items.Add(WeldManagerMenu());
            // Cached so the color-rules refresh can repopulate this menu in place.
            _colorRulesMenu = ColorRulesMenu();
            source.Items.Add(_colorRulesMenu);
            source.Items.Add(Button("Save Model\nImage", "RKSAVEMODELIMAGE", "Save the current model view as a PNG.", "Capture the current view or isolate a pipe line first. Crop the preview and save to the project's Related Files folder.", "model-image", RibbonItemSize.Large));
            RibbonPanel panel = new RibbonPanel { Source = source };
            panel.IsVisible = IsActiveDrawingInProjectPart("Piping");
            return panel;
        }

        /// <summary>
        /// Two large buttons, then two blocks of three small rows built by AddButtonRows. Like the
        /// 3D panel, it is visible only in Piping drawings.
        /// </summary>
        private static RibbonPanel BuildCableTrayPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Cable Tray", Id = "GarmeVia_CableTray" };
            source.Items.Add(Button("Draw Cable\nRoute", "GARMEVIA_CABLETRAY_ROUTE", "Draw a cable tray route.", "Choose a tray size, then pick the route points in the drawing.", "cabletray-route", RibbonItemSize.Large));
            source.Items.Add(Button("Continue", "GARMEVIA_CABLETRAY_CONTINUE", "Continue a cable tray route.", "Select an open tray end and pick the next route points.", "cabletray-continue", RibbonItemSize.Large));
            // This menu, Fittings and Supports are plain drop-downs. IsSplit false makes the whole
            // button open the list, and Standard size with horizontal orientation fits them into a
            // row.
            RibbonSplitButton extendMove = CommandMenu("Extend / Move", "cabletray-extend-move", "cabletray-length",
                MenuItem("Extend", "GARMEVIA_CABLETRAY_LENGTH", "Extend or shorten a straight tray.", "Drag a straight or type its final length in drawing units (mm or inches). Use + / - for a relative length change.", "cabletray-length"),
                MenuItem("Move Support / Branch / Tee / Cross", "GARMEVIA_CABLETRAY_MOVE", "Slide a support or connection along the tray.", "Click a support, Branch, Tee or Cross and drag along the tray. Click to place; Esc cancels. Supports retain their orientation and rod lengths. Side assemblies move with their connection and main outer points stay fixed.", "cabletray-edit"));
            extendMove.IsSplit = false;
            extendMove.Size = RibbonItemSize.Standard;
            extendMove.Orientation = System.Windows.Controls.Orientation.Horizontal;
            RibbonSplitButton fittings = CommandMenu("Fittings", "cabletray-fittings", "cabletray-bend",
                MenuItem("Bend", "GARMEVIA_CABLETRAY_BEND", "Insert a bend.", "Select an open tray end, choose a bend and continue from its outlet.", "cabletray-bend"),
                MenuItem("Branch", "GARMEVIA_CABLETRAY_BRANCH", "Connect a side branch to a continuous main tray.", "Choose a main straight, distance, side and exact stock article. Opposite branches form a crossing. Fitting-based series retain their tee fittings.", "cabletray-tee"),
                MenuItem("Edit Branch", "GARMEVIA_CABLETRAY_BRANCH_EDIT", "Move or resize a side branch.", "Review its distance, side and exact profile; openings update together.", "cabletray-edit"),
                MenuItem("Delete Branch", "GARMEVIA_CABLETRAY_BRANCH_DELETE", "Remove a branch and its descendants.", "Review removal and restoration of the main basket wires before applying.", "cabletray-edit"),
                MenuItem("Stock profile", "GARMEVIA_CABLETRAY_PROFILE", "Change one stock run's exact profile.", "Select a saved stock article. Branch bottom alignment and openings are recalculated.", "cabletray-edit"),
                MenuItem("Corner joints", "GARMEVIA_CABLETRAY_JOINTS", "Choose Miter or Overlap for stock baskets.", "New baskets use Miter. Existing routes retain their saved joint mode until explicitly changed.", "cabletray-bend"),
                MenuItem("Route graphics", "GARMEVIA_CABLETRAY_GRAPHICS", "Choose Detailed or Lightweight graphics.", "Change presentation of the same saved product and assembly. Dimensions and BOM are preserved.", "cabletray-edit"),
                MenuItem("Reducer", "GARMEVIA_CABLETRAY_REDUCER", "Insert a tray reducer.", "Select a straight run and place a reducer from the selected product series.", "cabletray-reducer"),
                MenuItem("Cross (+)", "GARMEVIA_CABLETRAY_CROSS", "Insert one four-port cross.", "Fitting-based series: choose a four-port cross. Stock baskets: add Branch twice on opposite sides.", "cabletray-cross"));
            fittings.IsSplit = false;
            fittings.Size = RibbonItemSize.Standard;
            fittings.Orientation = System.Windows.Controls.Orientation.Horizontal;
            // Tray settings, Extend / Move and Fittings stack as three rows in one row panel.
            AddButtonRows(new[]
            {
                Button("Tray settings", "GARMEVIA_CABLETRAY_EDIT", "Change tray settings.", "Select a tray to change its size, insertion point or opening rotation.", "cabletray-edit", RibbonItemSize.Standard),
                extendMove,
                fittings
            }, source);
            RibbonSplitButton supports = CommandMenu("Supports", "cabletray-supports", "cabletray-edit",
                MenuItem("Place Support", "GARMEVIA_CABLETRAY_SUPPORT", "Place a manufacturer support.", "Choose a support model. Place suspended supports underneath CableTray automatically, or pick a manual insertion point and direction. Review before applying.", "cabletray-edit"),
                MenuItem("Edit Support", "GARMEVIA_CABLETRAY_SUPPORT_EDIT", "Edit an independent support.", "Keep the saved article or choose a library version. Adjust rod lengths, insertion point and placement; review before applying.", "cabletray-edit"),
                MenuItem("Delete support", "GARMEVIA_CABLETRAY_SUPPORT_DELETE", "Remove an independent support.", "Review the highlighted support before removal. Tray routes remain independent.", "cabletray-edit"));
            supports.IsSplit = false;
            supports.Size = RibbonItemSize.Standard;
            supports.Orientation = System.Windows.Controls.Orientation.Horizontal;
            AddButtonRows(new[]
            {
                Button("Bill of Material", "GARMEVIA_CABLETRAY_BOM", "Review tray lengths and fittings.", "Review the drawing's cable tray quantities and export a CSV.", "cabletray-bom", RibbonItemSize.Standard),
                Button("Sizes / BOM", "GARMEVIA_CABLETRAY_LIBRARY", "Edit available sizes and BOM properties.", "Manage CableTray sizes and Support families. Add or copy articles, edit dimensions, descriptions and item numbers in the product library.", "settings", RibbonItemSize.Standard),
                supports
            }, source);
            RibbonPanel panel = new RibbonPanel { Source = source };
            panel.IsVisible = IsActiveDrawingInProjectPart("Piping");
            return panel;
        }

        /// <summary>
        /// Shows the ribbon and brings the tab to the front. _RIBBON is sent without echo, and the
        /// tab is built if needed and activated on the next Idle.
        /// </summary>
        public static void ShowCableTrayRibbon()
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            document?.SendStringToExecute("_RIBBON ", true, false, false);
            // Removing before adding keeps a single handler attached when this is called several
            // times before the next Idle.
            AcApp.Idle -= ActivateCableTrayRibbon;
            AcApp.Idle += ActivateCableTrayRibbon;
        }

        /// <summary>
        /// One-shot Idle handler. A non-forced Build restores the tab only if it is missing or
        /// empty, and the tab is then activated if found.
        /// </summary>
        private static void ActivateCableTrayRibbon(object sender, EventArgs e)
        {
            AcApp.Idle -= ActivateCableTrayRibbon;
            Build(false);
            RibbonTab tab = ComponentManager.Ribbon?.FindTab(TabId);
            if (tab != null) tab.IsActive = true;
        }

        /// <summary>
        /// Weld Manager menu: four numbering actions, a separator, then the check and settings
        /// items. It opens on Lock Weld Numbers.
        /// </summary>
        private static RibbonSplitButton WeldManagerMenu()
        {
            return CommandMenu("Weld\nManager", "weld-manager", "weld-lock",
                MenuItem("Lock Weld Numbers", "WELDMANAGER_LOCK", "Lock welding numbers.", "Select one object on a 3D pipeline group, then number blank welds from the line start while preserving existing weld numbers.", "weld-lock"),
                MenuItem("Renumber From Point", "WELDMANAGER_LOCKFROMPOINT", "Renumber selected weld classes from a picked point.", "Select a pipeline and start point, review old and new numbers, then apply. Numbers in other drawings on the pipeline are reserved.", "weld-lock-point"),
                MenuItem("Lock All", "WELDMANAGER_LOCKALL", "Lock weld numbers in the drawing.", "Confirm first, then number blank welds on every 3D pipe line in the active drawing while preserving existing weld numbers.", "weld-lock-all"),
                MenuItem("Blank Numbers", "WELDMANAGER_CLEAR", "Blank weld numbers.", "Select one object on a 3D pipeline group, then clear WeldNumber on all weld rows for that line.", "weld-blank"),
                new RibbonSeparator(),
                MenuItem("Check Weld Numbers", "WELDMANAGER_DIAG", "Inspect pipeline weld numbers.", "Report weld numbers and duplicate numbers across the pipeline in the project.", "weld-lock"),
                MenuItem("Numbering Settings...", "WM_WELDSETTINGS", "Choose weld classes and numbering series.", "Configure automatic numbering, shared or separate series per pipeline, prefixes, start numbers and zero padding.", "weld-lock"));
        }

        /// <summary>
        /// License &amp; Trial, Settings and User Guide are built with requiresLicense false, so
        /// they work without a license. Spec Editor Preview is added only when ToolkitCommands
        /// reports a supported host.
        /// </summary>
        private static RibbonPanel BuildSetupPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource { Title = "Setup & Help", Id = "GarmeVia_Setup" };
            // Image is set through reflection, so a panel source type without an Image property is
            // simply left as it is.
            source.GetType().GetProperty("Image")?.SetValue(
                source,
                IconFactory.Create("settings", 32));
            // Cached so UpdateRibbonState can hide it once a valid license exists.
            _installLicenseKeyButton = Button("License\n& Trial", "RKLICENSE_ACTIVATE",
                "Start a free trial or activate GarmeVia.",
                "Start a 15-day trial, buy GarmeVia, or enter an existing license key.",
                "license", RibbonItemSize.Large, null, false);
            RibbonButton settingsButton = Button("Settings", "P3DUTIL_SETTINGS",
                "Open GarmeVia settings.",
                "Review license status, software information, and configuration files.",
                "settings", RibbonItemSize.Large, null, false);
            RibbonButton guideButton = Button("User\nGuide", "P3DUTIL_USERGUIDE",
                "Open the GarmeVia user guide.",
                "Opens docs.toolkit.example/guides/ in your default browser.",
                "user-guide", RibbonItemSize.Large, null, false);
            source.Items.Add(settingsButton);
            source.Items.Add(_installLicenseKeyButton);
            source.Items.Add(guideButton);
            if (ToolkitCommands.IsSpecEditorPreviewSupportedHost())
                source.Items.Add(Button("Spec Editor\nPreview (Beta)", "GARMEVIA_SPECPREVIEW",
                    "Open Spec Editor Preview (Beta).",
                    "Inspect saved catalog geometry, measure native surfaces and ports, and try temporary parameter changes without changing the catalog or drawing.",
                    "spec-valve", RibbonItemSize.Large,
                    new RelayCommand("GARMEVIA_SPECPREVIEW ", ToolkitLicense.HasValidLicense)));
            // Admin Tools is rebuilt with the panel, and its face is chosen from the per-project
            // preference.
            _adminToolsMenu = AdminToolsMenu();
            source.Items.Add(_adminToolsMenu);
            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// Admin Tools split menu with the Symbol Browser and the P&amp;ID Palette Builder. The
        /// items and the menu are visible only in P&amp;ID drawings. Unlike other CommandMenu
        /// menus, it follows the item last chosen.
        /// </summary>
        private static RibbonSplitButton AdminToolsMenu()
        {
            _symbolBrowserMenuItem = MenuItem("Symbol Browser", "RKPIDBROWSER",
                "Browse P&ID project symbols.",
                "Browse project classes, search graphical styles, save favorites, and insert symbols or lines using native Plant 3D tools.",
                "pid-palette-builder");
            _symbolBrowserMenuItem.IsVisible = IsActiveDrawingInProjectPart("PnId");
            _pidPaletteBuilderMenuItem = MenuItem("P&ID Palette Builder", "RKPIPALLETTEBUILDER",
                "Build portable P&ID Tool Palettes.",
                "Arrange project symbols visually with headers and separators, preview icons, validate, and export standard XTP palettes.",
                "pid-palette-builder");
            _pidPaletteBuilderMenuItem.IsVisible = IsActiveDrawingInProjectPart("PnId");
            RibbonSplitButton menu = CommandMenu("Admin\nTools", "admin-tools", "pid-palette-builder",
                _symbolBrowserMenuItem,
                _pidPaletteBuilderMenuItem);
            // CommandMenu turns synchronization off; it is turned back on here so the face tracks
            // the chosen tool.
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            // Both items use the same visibility test, so the menu copies the palette builder's
            // result.
            menu.IsVisible = _pidPaletteBuilderMenuItem.IsVisible;
            SetAdminToolsCurrent(menu);
            return menu;
        }

        /// <summary>
        /// Returns the current project folder as a full path without trailing separators; this
        /// string is the key for the Admin Tools preference. A folder ending in a separator maps to
        /// the same key as one without it. No project, a blank path or any exception gives an empty
        /// string.
        /// </summary>
        private static string AdminToolsProjectPath()
        {
            try
            {
                object project = GetCurrentPlantProject();
                string path = project == null ? null : ReadStringProperty(project, "ProjectFolderPath");
                return string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path).TrimEnd('\\', '/');
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sets the face and face command of the Admin Tools menu. A remembered RKPIPALLETTEBUILDER
        /// picks the palette builder; any other value picks the symbol browser. A hidden pick falls
        /// back to the first visible item, and with none visible the menu is left as it was.
        /// </summary>
        private static void SetAdminToolsCurrent(RibbonSplitButton menu)
        {
            string preferred = AdminToolsPreference.Get(AdminToolsProjectPath());
            RibbonMenuItem current = preferred == "RKPIPALLETTEBUILDER"
                ? _pidPaletteBuilderMenuItem : _symbolBrowserMenuItem;
            if (current?.IsVisible != true)
                current = menu.Items.OfType<RibbonMenuItem>().FirstOrDefault(item => item.IsVisible);
            if (current == null)
                return;

            menu.Current = current;
            // The command is copied explicitly, so clicking the face runs the chosen tool.
            menu.CommandHandler = current.CommandHandler;
        }

        /// <summary>
        /// Called by the palette builder module when one of its tools opens. Commands that
        /// normalize to null are ignored. Otherwise the choice is saved for the current project and
        /// the menu face is updated straight away.
        /// </summary>
        private static void OnAdminToolOpened(string openedCommand)
        {
            string normalized = AdminToolsPreference.Normalize(openedCommand);
            if (normalized == null)
                return;
            AdminToolsPreference.Remember(AdminToolsProjectPath(), normalized);
            if (_adminToolsMenu != null)
                SetAdminToolsCurrent(_adminToolsMenu);
        }

        /// <summary>
        /// Create Drawing is added only when the drawing register UI is enabled. Drawing List and
        /// Drawing Frame are kept in fields because their items are rebuilt from catalogs and from
        /// the active drawing.
        /// </summary>
        private static RibbonPanel BuildDeliveryPanel()
        {
            RibbonPanelSource source = new RibbonPanelSource
            {
                Title = "Drawings & Delivery",
                Id = "GarmeVia_Delivery"
            };
            // Clearing these before the check means a disabled register leaves no references from
            // an earlier build for UpdateDrawingMenuState to change.
            _createDrawingMenu = null;
            _pidDrawingMenuItem = null;
            _orthoDrawingMenuItem = null;
            _plant3DDrawingMenuItem = null;
            if (Plant3DDrawingRegister.DrawingRegisterAvailability.IsUserInterfaceEnabled)
                source.Items.Add(CreateDrawingMenu());
            source.Items.Add(RevisionMenu());
            _drawingListMenu = DrawingListMenu();
            RibbonButton exportCsv = Button("Reports", "RKREPORT", "Reports", "Build Excel reports, keep project history, and open Excel Compare in your browser to review revisions.", "excel-compare", RibbonItemSize.Large);
            RibbonButton exportDwg = Button("Export\nDWG", "P3DEXPORTACAD", "Export Plant drawings to standard AutoCAD DWG.", "Select one or more P&ID or Plant 3D drawings and export them as plain AutoCAD graphics with Plant intelligence removed.", "export-dwg", RibbonItemSize.Large);
            source.Items.Add(_drawingListMenu);
            source.Items.Add(exportCsv);
            source.Items.Add(exportDwg);
            source.Items.Add(ThreeDHtmlExportButton());
            _drawingFrameMenu = DrawingFrameTemplatesMenu();
            source.Items.Add(_drawingFrameMenu);
            source.Items.Add(UpdateBlocksMenu());
            source.Items.Add(Button("Insert Model\nImage", "RKINSERTMODELIMAGE", "Insert a saved model image.", "Browse the project's PNG pictures and place one in the active layout or model space.", "model-image", RibbonItemSize.Large));
            return new RibbonPanel { Source = source };
        }

        /// <summary>
        /// The 3D HTML export reuses the export-dwg icon.
        /// </summary>
        private static RibbonButton ThreeDHtmlExportButton()
        {
            return Button("3D\nHTML", "P3DWEBGLEXPORT", "Export 3D HTML",
                "Create a self-contained offline HTML model with layer and Plant property search, selection, hide and isolate controls.",
                "export-dwg", RibbonItemSize.Large);
        }

        /// <summary>
        /// Revision split menu that follows the item last chosen and starts on Revision Manager.
        /// The license gates both the menu and each item.
        /// </summary>
        private static RibbonSplitButton RevisionMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Revision\nManager",
                Id = "GarmeVia_revision-menu",
                ToolTip = "Revisions\n\nOpen Revision Manager or add a revision note directly to the active drawing.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("attributes", 16),
                LargeImage = IconFactory.Create("attributes", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 86
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            menu.Items.Add(MenuItem("Revision Manager", "RKREVISION", "Revision Manager", "Create, edit, delete, import, and synchronize drawing revisions using the configured title-block mapping.", "attributes"));
            menu.Items.Add(MenuItem("Add Revision Note", "RKREVADD", "Add Revision Note", "Open a new revision with today's date. Review the note, then choose Add & Sync to update the drawing.", "revision-add"));
            menu.Current = menu.Items.OfType<RibbonItem>().First();
            LicenseSensitiveButtons.Add(menu);
            return menu;
        }

        /// <summary>
        /// Drawing List split menu with one item per saved profile. PopulateDrawingListMenu hides
        /// the whole menu when there are no profiles.
        /// </summary>
        private static RibbonSplitButton DrawingListMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Drawing List\nGenerator",
                Id = "GarmeVia_drawing-list-menu",
                ToolTip = "Drawing List Generator\n\nSelect registered drawings from the active Plant 3D project, preview the drawing list, and export it to Excel.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("attributes", 16),
                LargeImage = IconFactory.Create("attributes", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 86
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            LicenseSensitiveButtons.Add(menu);
            PopulateDrawingListMenu(menu);
            return menu;
        }

        /// <summary>
        /// Rebuilds one item per profile in catalog order. Each command opens the generator with
        /// its profile's file and checks the license.
        /// </summary>
        private static void PopulateDrawingListMenu(RibbonSplitButton menu)
        {
            menu.Items.Clear();
            DrawingListCommands.Clear();
            var profiles = Plant3DDrawingList.Config.DrawingListProfileStore.LoadCatalog();
            // With no profiles the menu is hidden. It reappears on the next repopulation after a
            // profile is saved.
            menu.IsVisible = profiles.Count > 0;
            foreach (var profile in profiles)
            {
                // The profile path is copied per iteration and captured by that item's lambda.
                string profilePath = profile.FilePath;
                var command = new ActionRelayCommand(
                    () => Plant3DDrawingList.Commands.ShowGenerator(profilePath),
                    ToolkitLicense.HasValidLicense);
                DrawingListCommands.Add(command);
                // Ids count from 1, because the count is read after the command is added. Example:
                // three profiles give ids ending in -1, -2 and -3.
                menu.Items.Add(new RibbonMenuItem
                {
                    Text = profile.DisplayName,
                    Id = "GarmeVia_drawing-list-" + DrawingListCommands.Count,
                    ToolTip = $"Open Drawing List Generator with '{profile.DisplayName}'.",
                    CommandHandler = command,
                    ShowText = true,
                    ShowImage = true,
                    Image = IconFactory.Create("attributes", 16),
                    LargeImage = IconFactory.Create("attributes", 32)
                });
            }

            // With no profiles, Current becomes null while the menu is hidden.
            menu.Current = menu.Items.OfType<RibbonItem>().FirstOrDefault();
            Plant3DToolkit.UI.RibbonContextHelp.Attach(menu);
        }

        /// <summary>
        /// Subscribes to profile catalog changes once per session, and each change queues one
        /// repopulation.
        /// </summary>
        private static void HookDrawingListCatalogEvents()
        {
            if (_drawingListCatalogHooked)
                return;

            Plant3DDrawingList.Config.DrawingListProfileStore.CatalogChanged += delegate
            {
                QueueDrawingListMenuRefresh();
            };
            _drawingListCatalogHooked = true;
        }

        /// <summary>
        /// While a repopulation is queued, further requests, including those from RefreshState,
        /// return at once.
        /// </summary>
        private static void QueueDrawingListMenuRefresh()
        {
            if (_drawingListMenuRefreshQueued)
                return;

            _drawingListMenuRefreshQueued = true;
            AcApp.Idle += RefreshDrawingListMenuOnIdle;
        }

        /// <summary>
        /// Unsubscribes and clears the flag before repopulating. Nothing is repopulated before the
        /// menu is first built.
        /// </summary>
        private static void RefreshDrawingListMenuOnIdle(object sender, EventArgs e)
        {
            AcApp.Idle -= RefreshDrawingListMenuOnIdle;
            _drawingListMenuRefreshQueued = false;
            if (_drawingListMenu != null)
                PopulateDrawingListMenu(_drawingListMenu);
        }

        /// <summary>
        /// Create Drawing split menu with P&amp;ID, Ortho and 3D items. UpdateDrawingMenuState
        /// decides item visibility and the face item, once here and again on each state update.
        /// </summary>
        private static RibbonSplitButton CreateDrawingMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Create\nDrawing",
                Id = "GarmeVia_create-drawing_menu",
                ToolTip = "Create Drawing\n\nCreate and register a numbered P&ID, Ortho, or 3D drawing.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("drawing-create", 16),
                LargeImage = IconFactory.Create("drawing-create", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            // The fields are assigned before UpdateDrawingMenuState runs, because that method
            // reads them.
            _createDrawingMenu = menu;
            _pidDrawingMenuItem = MenuItem("P&ID Drawing", "RKCREATE_DRAWING", "Create a P&ID drawing.", "Suggest the next available file name from registered project drawings, allow an available gap or manual name, then create and register the drawing.", "drawing-create");
            _orthoDrawingMenuItem = MenuItem("Ortho Drawing", "RKCREATE_ORTHO_DRAWING", "Create an Ortho drawing.", "Use the configured Ortho numbering pattern, template, and project folder.", "drawing-create");
            _plant3DDrawingMenuItem = MenuItem("3D Drawing", "RKCREATE_3D_DRAWING", "Create a 3D model drawing.", "Use the configured 3D numbering pattern, template, and Piping project folder.", "drawing-create");
            menu.Items.Add(_pidDrawingMenuItem);
            menu.Items.Add(_orthoDrawingMenuItem);
            menu.Items.Add(_plant3DDrawingMenuItem);
            menu.Current = _pidDrawingMenuItem;
            UpdateDrawingMenuState();
            return menu;
        }

        /// <summary>
        /// Subscribes once to drawing register configuration changes. Each change queues a full
        /// ribbon state update, which recomputes the Create Drawing items.
        /// </summary>
        private static void HookDrawingRegisterEvents()
        {
            if (_drawingRegisterEventsHooked)
                return;

            _drawingRegisterEventsHooked = true;
            Plant3DDrawingRegister.Config.DrawingRegisterConfigStore.ConfigurationChanged += delegate
            {
                QueueRibbonStateUpdate();
            };
        }

        /// <summary>
        /// Drawing Frame split menu. Its items depend on the active drawing's category, so
        /// UpdateRibbonState repopulates it on every state update. It isn't in
        /// LicenseSensitiveButtons.
        /// </summary>
        private static RibbonSplitButton DrawingFrameTemplatesMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Drawing\nFrame",
                Id = "GarmeVia_drawing-frame_menu",
                ToolTip = "Drawing Frame Templates\n\nQuickly switch the drawing frame in the active registered P&ID or Ortho drawing.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("drawing-frame", 16),
                LargeImage = IconFactory.Create("drawing-frame", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            PopulateDrawingFrameMenu(menu);
            return menu;
        }

        /// <summary>
        /// Rebuilds the frame template items for the active drawing. The shared catalog for that
        /// drawing's category supplies the templates, and an unavailable catalog hides and disables
        /// the menu.
        /// </summary>
        private static void PopulateDrawingFrameMenu(RibbonSplitButton menu)
        {
            menu.Items.Clear();
            DrawingFrameCommands.Clear();
            Plant3DUtilities.Core.PlantDrawingCategory? category = Plant3DUtilities.Core.DrawingFrameTemplateService.ResolveActiveCategory(
                AcApp.DocumentManager.MdiActiveDocument);
            // Frames apply only to the P&ID and Ortho categories. A null category, for example
            // with no active document, hides the menu.
            if (category != Plant3DUtilities.Core.PlantDrawingCategory.PnId
                && category != Plant3DUtilities.Core.PlantDrawingCategory.Ortho)
            {
                menu.IsVisible = false;
                return;
            }

            // category has a value here, because null fails both comparisons above.
            Plant3DUtilities.Core.DrawingFrameTemplateCatalog catalog =
                Plant3DUtilities.Core.DrawingFrameTemplateConfigStore.GetSharedCatalog(category.Value);
            // Visibility and enablement follow catalog availability. The items were cleared at the
            // top, so an unavailable catalog leaves the menu empty and hidden.
            menu.IsVisible = catalog.IsAvailable;
            menu.IsEnabled = catalog.IsAvailable;
            if (!catalog.IsAvailable)
                return;

            foreach (Plant3DUtilities.Core.DrawingFrameTemplateChoice choice in catalog.Templates)
            {
                string templatePath = choice.FilePath;
                // Frame commands pass no CanExecute check, so the license doesn't gate them. The
                // third argument is true; ValidatorViewMenuItem calls this parameter
                // initializeToolkit.
                var command = new ActionRelayCommand(
                    () => Plant3DUtilities.Commands.ApplyDrawingFrameTemplate(templatePath),
                    null,
                    true);
                DrawingFrameCommands.Add(command);
                // The id hashes the template path. The tooltip lists the block names of the
                // catalog scope, joined with commas.
                menu.Items.Add(new RibbonMenuItem
                {
                    Text = choice.DisplayName,
                    Id = "GarmeVia_drawing-frame_" + StableId(templatePath),
                    CommandHandler = command,
                    ToolTip = $"Apply {choice.DisplayName}\n\nRedefine {string.Join(", ", catalog.Scope.BlockNames())} in the active drawing.",
                    ShowText = true,
                    ShowImage = true,
                    Image = IconFactory.Create("drawing-frame", 16),
                    LargeImage = IconFactory.Create("drawing-frame", 32)
                });
            }

            // The first template becomes the face item, or null when the catalog lists none.
            menu.Current = menu.Items.OfType<RibbonMenuItem>().FirstOrDefault();
            Plant3DToolkit.UI.RibbonContextHelp.Attach(menu);
        }

        /// <summary>
        /// Turns a string into a fixed eight-digit upper-case hex id. Each character, after
        /// upper-casing, is XORed into the running value, which is then multiplied by a constant.
        /// uint arithmetic wraps modulo 2^32, so long inputs never overflow, and keys that differ
        /// only in case give the same id. A null value throws.
        /// </summary>
        private static string StableId(string value)
        {
            uint hash = 2166136261;
            string normalized = value.ToUpperInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                hash ^= normalized[i];
                hash *= 16777619;
            }
            return hash.ToString("X8");
        }

        /// <summary>
        /// Detaches the document, system-variable and Idle handlers and resets the queue flags and
        /// pass counter. A later AddRibbon or queue call then subscribes afresh. The ribbon items
        /// themselves are left in place.
        /// </summary>
        public static void Shutdown()
        {
            if (_eventsHooked)
            {
                AcApp.DocumentManager.DocumentActivated -= OnDocumentChanged;
                AcApp.DocumentManager.DocumentCreated -= OnDocumentChanged;
                AcApp.DocumentManager.DocumentToBeDestroyed -= OnDocumentChanged;
                _eventsHooked = false;
            }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= OnSystemVariableChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= ActivateCableTrayRibbon;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnWorkspaceRebuildIdle;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnRibbonStateIdle;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnTabWatchdogIdle;
            _tabWatchdogQueued = false;
            _workspaceRebuildQueued = false;
            _workspaceRebuildIdlePassesRemaining = 0;
            _stateUpdateQueued = false;
        }

        /// <summary>
        /// Update Blocks split menu of three block workflows. It follows the item last chosen and
        /// starts on Update Attributes.
        /// </summary>
        private static RibbonSplitButton UpdateBlocksMenu()
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = "Update\nBlocks",
                Id = "GarmeVia_update-blocks_menu",
                ToolTip = "Update Blocks\n\nChoose an attribute update, block-definition replacement, or Excel batch-edit workflow.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create("attributes", 16),
                LargeImage = IconFactory.Create("attributes", 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = true;
            menu.SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.SynchronizeWithImage;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            RibbonMenuItem updateAttributes = MenuItem(
                "Update Attributes",
                "P3DUPDATEBLOCKATTRIBUTES",
                "Update block attributes.",
                "Copy selected attribute values from one source block to matching blocks across selected drawings.",
                "attributes");
            menu.Items.Add(updateAttributes);
            menu.Items.Add(MenuItem(
                "Replace Block Definition",
                "P3DREPLACEBLOCKDEFINITION",
                "Replace block geometry.",
                "Replace an existing block definition from a source DWG while keeping the target inserts and their attributes.",
                "attributes"));
            menu.Items.Add(MenuItem(
                "Batch Edit via Excel",
                "P3DBATCHEDITBLOCKATTRIBUTES",
                "Batch-edit attributes with Excel.",
                "Export drawing-specific attribute values to Excel, edit them, and import the changes across multiple drawings.",
                "attributes"));
            menu.Current = updateAttributes;
            return menu;
        }

        /// <summary>
        /// Builds a large split button from ready-made items, with the id GarmeVia_&lt;id&gt;_menu.
        /// The tooltip is the text on one line plus a fixed hint; "Weld\nManager" becomes "Weld
        /// Manager". Synchronization is off, so the face keeps its own image and the first menu
        /// item's command.
        /// </summary>
        private static RibbonSplitButton CommandMenu(
            string text,
            string id,
            string icon,
            params RibbonItem[] items)
        {
            RibbonSplitButton menu = new RibbonSplitButton
            {
                Text = text,
                Id = "GarmeVia_" + id + "_menu",
                ToolTip = text.Replace("\n", " ") + "\n\nOpen the menu to choose an action.",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create(icon, 16),
                LargeImage = IconFactory.Create(icon, 32),
                Size = RibbonItemSize.Large,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = 76
            };
            menu.IsSplit = true;
            menu.IsSynchronizedWithCurrentItem = false;
            menu.ListStyle = RibbonSplitButtonListStyle.Descriptive;
            foreach (RibbonItem item in items)
                menu.Items.Add(item);
            // OfType skips separators, so the face uses the first real menu item. With no menu
            // items, Current and the face command stay null.
            RibbonMenuItem initial = items.OfType<RibbonMenuItem>().FirstOrDefault();
            menu.Current = initial;
            menu.CommandHandler = initial?.CommandHandler;
            // Every CommandMenu menu is gated by the license as a whole, whatever its items'
            // requiresLicense values.
            LicenseSensitiveButtons.Add(menu);
            return menu;
        }

        /// <summary>
        /// Builds a ribbon button. Its small image is 32 px for Large buttons and 16 px otherwise,
        /// and its large image is always 32 px. The default command sends the command name followed
        /// by a space. requiresLicense controls both the default CanExecute and membership in
        /// LicenseSensitiveButtons.
        /// </summary>
        private static RibbonButton Button(string text, string command, string title, string detail, string icon, RibbonItemSize size, RelayCommand commandHandler = null, bool requiresLicense = true)
        {
            ImageSource image = IconFactory.Create(icon, size == RibbonItemSize.Large ? 32 : 16);
            // A command handler passed by the caller takes precedence over the default one.
            if (commandHandler == null)
                commandHandler = new RelayCommand(
                    command + " ",
                    requiresLicense ? (Func<bool>)ToolkitLicense.HasValidLicense : null,
                    requiresLicense);
            // Custom handlers are registered too, so their CanExecute is re-queried on each state
            // update.
            RibbonCommands.Add(commandHandler);
            // Id example: the icon "clipper" with command RKCLIPPER gives
            // GarmeVia_clipper_RKCLIPPER. Large buttons get a minimum width of 76 and others 58;
            // AddButtonRows resets row buttons to 0.
            RibbonButton button = new RibbonButton
            {
                Text = text,
                Id = "GarmeVia_" + icon + "_" + command,
                CommandHandler = commandHandler,
                ToolTip = title + "\n\n" + detail,
                ShowText = true,
                ShowImage = true,
                Image = image,
                LargeImage = IconFactory.Create(icon, 32),
                Size = size,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                MinWidth = size == RibbonItemSize.Large ? 76 : 58
            };
            // A caller-supplied handler doesn't change this: a button with its own handler and the
            // default requiresLicense is still disabled without a license.
            if (requiresLicense)
                LicenseSensitiveButtons.Add(button);
            return button;
        }

        /// <summary>
        /// Builds a menu item with the same defaults as Button, but with 16 and 32 px images and an
        /// id ending in _menuitem, such as GarmeVia_tag-next_ATX_ASSIGNNEXT_menuitem. Here
        /// requiresLicense comes before commandHandler in the parameter order.
        /// </summary>
        private static RibbonMenuItem MenuItem(string text, string command, string title, string detail, string icon, bool requiresLicense = true, RelayCommand commandHandler = null)
        {
            // A command handler passed by the caller takes precedence over the default one.
            if (commandHandler == null)
                commandHandler = new RelayCommand(
                    command + " ",
                    requiresLicense ? (Func<bool>)ToolkitLicense.HasValidLicense : null,
                    requiresLicense);
            RibbonCommands.Add(commandHandler);
            RibbonMenuItem item = new RibbonMenuItem
            {
                Text = text,
                Id = $"GarmeVia_{icon}_{command}_menuitem",
                CommandHandler = commandHandler,
                ToolTip = title + "\n\n" + detail,
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Create(icon, 16),
                LargeImage = IconFactory.Create(icon, 32)
            };
            if (requiresLicense)
                LicenseSensitiveButtons.Add(item);
            return item;
        }

        /// <summary>
        /// Subscribes once per session to document activation, creation and pending destruction,
        /// and to the palette builder's AdminToolOpened event. Shutdown removes the document
        /// handlers and clears the flag.
        /// </summary>
        private static void HookDocumentEvents()
        {
            if (_eventsHooked) return;
            _eventsHooked = true;
            AcApp.DocumentManager.DocumentActivated += OnDocumentChanged;
            AcApp.DocumentManager.DocumentCreated += OnDocumentChanged;
            AcApp.DocumentManager.DocumentToBeDestroyed += OnDocumentChanged;
            Plant3DPidPaletteBuilder.Commands.AdminToolOpened += OnAdminToolOpened;
        }

        /// <summary>
        /// Each of the three document events starts or extends the tab watchdog and queues a state
        /// update for the new active drawing.
        /// </summary>
        private static void OnDocumentChanged(object sender, DocumentCollectionEventArgs e)
        {
            QueueTabWatchdog();
            QueueRibbonStateUpdate();
        }

        /// <summary>
        /// Starts or extends the watchdog. The deadline always moves to ten seconds from now, but
        /// the handler is attached and the first check reset only when none is attached. Example:
        /// events at 0 s and 4 s keep one handler running until about 14 s.
        /// </summary>
        private static void QueueTabWatchdog()
        {
            _tabWatchdogDeadline = DateTime.UtcNow + TabWatchdogWindow;
            if (_tabWatchdogQueued) return;

            _tabWatchdogQueued = true;
            // MinValue makes the first Idle after queuing check at once.
            _tabWatchdogNextCheck = DateTime.MinValue;
            AcApp.Idle += OnTabWatchdogIdle;
        }

        /// <summary>
        /// Idle handler that checks the tab at most every 250 ms. When the tab is missing or empty
        /// it rebuilds and queues a state update for the new panels. After the deadline it
        /// detaches.
        /// </summary>
        private static void OnTabWatchdogIdle(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Idle can fire many times a second; this returns early until the interval has passed.
            if (now < _tabWatchdogNextCheck) return;
            _tabWatchdogNextCheck = now + TabWatchdogInterval;

            // State is updated only after a rebuild; otherwise the document event has already
            // queued an update.
            if (EnsureTabPresent())
                QueueRibbonStateUpdate();

            // The deadline test comes after the check, so the final pass still checks the tab
            // before detaching.
            if (now >= _tabWatchdogDeadline)
            {
                AcApp.Idle -= OnTabWatchdogIdle;
                _tabWatchdogQueued = false;
            }
        }

        /// <summary>
        /// Returns true only when it rebuilt. With no ribbon there is nothing to rebuild, and a tab
        /// that exists with toolkit panels needs nothing.
        /// </summary>
        private static bool EnsureTabPresent()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return false;
            RibbonTab tab = ribbon.FindTab(TabId);
            if (tab != null && HasToolkitPanels(tab)) return false;
            Build(false);
            return true;
        }

        /// <summary>
        /// Removing before adding keeps one subscription however often AddRibbon runs.
        /// </summary>
        private static void HookWorkspaceEvents()
        {
            AcApp.SystemVariableChanged -= OnSystemVariableChanged;
            AcApp.SystemVariableChanged += OnSystemVariableChanged;
        }

        /// <summary>
        /// Reacts to two system variables and ignores the rest. A COLORTHEME change queues a forced
        /// rebuild, so every icon is redrawn with the new outline brush. A WSCURRENT change
        /// schedules a forced rebuild two Idle passes later.
        /// </summary>
        private static void OnSystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
            {
                // AddRibbon is used instead of Build, so the rebuild waits for Idle. force is
                // needed because the tab still has its panels.
                AddRibbon(force: true);
                return;
            }
            if (!string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase))
                return;

            // WSCURRENT changes before AutoCAD assembles the new workspace.
            // Rebuild after that switch finishes, and keep all writes to idle.
            _workspaceRebuildIdlePassesRemaining = 2;
            // The counter is reset to 2 before this check. A second workspace switch while a
            // rebuild is queued therefore pushes the rebuild back without adding another handler.
            if (_workspaceRebuildQueued)
                return;

            _workspaceRebuildQueued = true;
            AcApp.Idle += OnWorkspaceRebuildIdle;
        }

        /// <summary>
        /// Counts Idle passes down and rebuilds when the count reaches zero. Example: WSCURRENT
        /// sets 2, the first Idle leaves 1 and returns, and the second reaches 0, detaches, and
        /// forces a rebuild followed by a state update.
        /// </summary>
        private static void OnWorkspaceRebuildIdle(object sender, EventArgs e)
        {
            if (--_workspaceRebuildIdlePassesRemaining > 0)
                return;

            AcApp.Idle -= OnWorkspaceRebuildIdle;
            _workspaceRebuildQueued = false;
            // Forced, so the panels are recreated even when the tab still holds toolkit panels.
            Build(true);
            QueueRibbonStateUpdate();
        }

        /// <summary>
        /// Queues one UpdateRibbonState on the next Idle; further requests before then return at
        /// once.
        /// </summary>
        private static void QueueRibbonStateUpdate()
        {
            if (_stateUpdateQueued) return;
            _stateUpdateQueued = true;
            AcApp.Idle += OnRibbonStateIdle;
        }

        /// <summary>
        /// Detaches and clears the flag before updating, so requests raised during the update queue
        /// another pass.
        /// </summary>
        private static void OnRibbonStateIdle(object sender, EventArgs e)
        {
            AcApp.Idle -= OnRibbonStateIdle;
            _stateUpdateQueued = false;
            UpdateRibbonState();
        }

        /// <summary>
        /// Applies visibility and enablement for the active drawing and license. Piping drawings
        /// show the 3D and cable tray panels and PipeLine Manager. P&amp;ID drawings show the
        /// connector panel, Tag Audit, Numbering and the Admin Tools items, and hide Clipper. It
        /// also refreshes Create Drawing, Drawing Frame and Data Bridge, sets license enablement
        /// and re-queries command CanExecute.
        /// </summary>
        private static void UpdateRibbonState()
        {
            UpdateDrawingMenuState();
            // Each IsActiveDrawingInProjectPart call runs the full project database lookup, so
            // each part is tested once here and the result reused.
            bool pipingDrawing = IsActiveDrawingInProjectPart("Piping");
            // A null field means no Build has assigned the panel, so it is looked up by source id
            // on any tab.
            if (_pipingPanel == null) _pipingPanel = FindPanel("GarmeVia_Piping");
            if (_pipingPanel != null) _pipingPanel.IsVisible = pipingDrawing;
            if (_cableTrayPanel == null) _cableTrayPanel = FindPanel("GarmeVia_CableTray");
            if (_cableTrayPanel != null) _cableTrayPanel.IsVisible = pipingDrawing;
            if (_pipelineManagerButton != null) _pipelineManagerButton.IsVisible = pipingDrawing;
            bool schematicDrawing = IsActiveDrawingInProjectPart("PnId");
            if (_clipperPanel == null) _clipperPanel = FindPanel("GarmeVia_Clipper");
            // A drawing in neither part, or with no project, shows Clipper and hides the P&ID
            // tools.
            if (_clipperPanel != null) _clipperPanel.IsVisible = !schematicDrawing;
            bool hasValidLicense = ToolkitLicense.HasValidLicense();
            if (_connectorsPanel == null) _connectorsPanel = FindPanel("GarmeVia_Connectors");
            if (_connectorsPanel != null) _connectorsPanel.IsVisible = schematicDrawing;
            if (_tagAuditButton != null) _tagAuditButton.IsVisible = schematicDrawing;
            if (_numberingMenu != null) _numberingMenu.IsVisible = schematicDrawing;
            if (_pidPaletteBuilderMenuItem != null) _pidPaletteBuilderMenuItem.IsVisible = schematicDrawing;
            if (_symbolBrowserMenuItem != null) _symbolBrowserMenuItem.IsVisible = schematicDrawing;
            // The menu's visibility is recomputed from its items, which were set just above. The
            // face is then chosen again, because the preferred item may now be hidden.
            if (_adminToolsMenu != null)
            {
                _adminToolsMenu.IsVisible = _adminToolsMenu.Items.OfType<RibbonMenuItem>()
                    .Any(item => item.IsVisible);
                SetAdminToolsCurrent(_adminToolsMenu);
            }
            // The frame menu is rebuilt on every state update because its templates depend on the
            // active drawing's category.
            if (_drawingFrameMenu != null)
                PopulateDrawingFrameMenu(_drawingFrameMenu);
            // Both checks read the configuration file state for the active document. With no
            // document, setup counts as inaccessible and no warning is shown.
            bool dataBridgeSetupAccessible = CanOpenDataBridgeSetup();
            bool showDataBridgeWarning = ShouldShowDataBridgeWarning();
            if (_dataBridgeSetupButton != null)
            {
                _dataBridgeSetupButton.IsVisible = !showDataBridgeWarning;
                _dataBridgeSetupButton.IsEnabled = hasValidLicense && dataBridgeSetupAccessible;
            }
            if (_dataBridgeWarningButton != null)
            {
                _dataBridgeWarningButton.IsVisible = showDataBridgeWarning;
                _dataBridgeWarningButton.IsEnabled = hasValidLicense;
            }
            if (_dataBridgeDataSourcesButton != null)
            {
                // Data Sources stays visible in every state; only its enablement depends on the
                // license and on whether the user configuration can be edited.
                _dataBridgeDataSourcesButton.IsVisible = true;
                _dataBridgeDataSourcesButton.IsEnabled = hasValidLicense && CanEditDataBridgeSetup();
            }
            // Shown only while there is no valid license.
            if (_installLicenseKeyButton != null)
                _installLicenseKeyButton.IsVisible = !hasValidLicense;
            // IsEnabled is set from the license for each registered item, in addition to any
            // CanExecute check of its command.
            foreach (RibbonCommandItem button in LicenseSensitiveButtons)
                button.IsEnabled = hasValidLicense;
            // Raising CanExecuteChanged makes the ribbon re-query each command, for example the
            // Data Bridge setup check.
            foreach (RelayCommand command in RibbonCommands)
                command.RaiseCanExecuteChanged();
            foreach (ActionRelayCommand command in ValidatorViewCommands)
                command.RaiseCanExecuteChanged();
            foreach (ActionRelayCommand command in ColorRulesCommands)
                command.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// Shows each Create Drawing item only when its drawing kind has a complete register
        /// configuration for the active document, and hides the menu when none has. The face is the
        /// first configured kind in the order P&amp;ID, Ortho, 3D. Example: only Ortho configured
        /// gives a visible menu whose only and face item is Ortho.
        /// </summary>
        private static void UpdateDrawingMenuState()
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            bool hasPidBase = Plant3DDrawingRegister.DrawingRegisterAvailability.HasCompleteConfiguration(
                document, Plant3DDrawingRegister.Core.DrawingKind.PnId);
            bool hasOrthoBase = Plant3DDrawingRegister.DrawingRegisterAvailability.HasCompleteConfiguration(
                document, Plant3DDrawingRegister.Core.DrawingKind.Ortho);
            bool hasPlant3DBase = Plant3DDrawingRegister.DrawingRegisterAvailability.HasCompleteConfiguration(
                document, Plant3DDrawingRegister.Core.DrawingKind.Plant3D);
            if (_pidDrawingMenuItem != null) _pidDrawingMenuItem.IsVisible = hasPidBase;
            if (_orthoDrawingMenuItem != null) _orthoDrawingMenuItem.IsVisible = hasOrthoBase;
            if (_plant3DDrawingMenuItem != null) _plant3DDrawingMenuItem.IsVisible = hasPlant3DBase;
            if (_createDrawingMenu != null)
            {
                // The non-short-circuit | gives the same result as || for these booleans, which
                // are already computed.
                _createDrawingMenu.IsVisible = hasPidBase | hasOrthoBase | hasPlant3DBase;
                _createDrawingMenu.Current = hasPidBase ? _pidDrawingMenuItem
                    : hasOrthoBase ? _orthoDrawingMenuItem
                    : hasPlant3DBase ? _plant3DDrawingMenuItem : null;
            }
        }

        /// <summary>
        /// Searches every tab for a panel whose source id matches, ignoring case. Returns null when
        /// there is no ribbon or no match.
        /// </summary>
        private static RibbonPanel FindPanel(string panelSourceId)
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return null;
            foreach (RibbonTab tab in ribbon.Tabs)
                foreach (RibbonPanel panel in tab.Panels)
                    if (string.Equals(panel.Source?.Id, panelSourceId, StringComparison.OrdinalIgnoreCase))
                        return panel;
            return null;
        }
        /// <summary>
        /// True when the project configuration file is available, or else the user's. False with no
        /// active document; an exception counts as accessible.
        /// </summary>
        private static bool CanOpenDataBridgeSetup()
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null) return false;
            try
            {
                var projectConfig = Plant3DDataBridge.Config.ConfigManager.GetConfigFileState(document);
                if (projectConfig.IsAvailable) return true;
                return Plant3DDataBridge.Config.ConfigManager.GetUserConfigFileState(document).IsAvailable;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// True when the user configuration file is absent, or is readable and not read-only. False
        /// with no document, and true on an exception.
        /// </summary>
        private static bool CanEditDataBridgeSetup()
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null) return false;
            try
            {
                var userConfig = Plant3DDataBridge.Config.ConfigManager.GetUserConfigFileState(document);
                // A missing file counts as editable, so Data Sources stays enabled before any
                // setup exists.
                return !userConfig.Exists || (userConfig.CanRead && !userConfig.IsReadOnly);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The warning is shown when neither configuration file is available; if either is
        /// available, there is no warning and the setup item shows. An exception shows the warning,
        /// and no document hides it.
        /// </summary>
        private static bool ShouldShowDataBridgeWarning()
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null) return false;
            try
            {
                if (Plant3DDataBridge.Config.ConfigManager.GetConfigFileState(document).IsAvailable)
                    return false;
                return !Plant3DDataBridge.Config.ConfigManager.GetUserConfigFileState(document).IsAvailable;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Tests whether the active document is a registered drawing of a project part such as
        /// "Piping" or "PnId". Reflection reaches the Plant project, the part, its data-links
        /// database and the drawings table. Each row's path is resolved and compared with the
        /// document's full path, and any missing link or exception returns false.
        /// </summary>
        internal static bool IsActiveDrawingInProjectPart(string partKey)
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null || string.IsNullOrWhiteSpace(document.Name)) return false;

            // document.Name is normalized to a full path; if GetFullPath rejects it, the name is
            // used as given.
            string activePath = NormalizePath(document.Name);
            if (string.IsNullOrWhiteSpace(activePath)) return false;

            try
            {
                // With no project open, no drawing belongs to any part.
                object project = GetCurrentPlantProject();
                if (project == null) return false;

                // ProjectParts is indexed by the part key through its string indexer.
                object projectParts = GetProperty(project, "ProjectParts");
                object part = projectParts == null ? null : GetIndexedValue(projectParts, partKey);
                if (part == null) return false;

                // The part's DataLinksManager supplies the project database through
                // GetPnPDatabase. A null at any step leaves the later steps null, and the method
                // returns false.
                object dataLinks = GetProperty(part, "DataLinksManager");
                object database = InvokeNoArg(dataLinks, "GetPnPDatabase");
                object tables = database == null ? null : GetProperty(database, "Tables");
                object drawingTable = tables == null ? null : GetIndexedValue(tables, "PnPDrawings");
                // Select is called with the filter PnPID>0. A null or non-enumerable result means
                // no match.
                IEnumerable drawings = InvokeSelect(drawingTable, "PnPID>0") as IEnumerable;
                if (drawings == null) return false;

                // The project folder anchors relative drawing paths; it is blank when unavailable.
                string projectFolder = ReadStringProperty(project, "ProjectFolderPath") ?? "";
                foreach (object drawing in drawings)
                {
                    // Both columns are read as strings, with blank or missing values becoming
                    // empty, and ResolveDwgPath combines them.
                    string absolutePath = ReadStringIndex(drawing, "Path") ?? "";
                    string relativePath = ReadStringIndex(drawing, "PnPRelativePath") ?? "";
                    string fullPath = ResolveDwgPath(absolutePath, relativePath, projectFolder);
                    // The first matching row ends the search.
                    if (PathsEqual(fullPath, activePath)) return true;
                }
            }
            catch
            {
                // An unreadable project counts as "not in this part".
            }
            return false;
        }

        /// <summary>
        /// Reads the static CurrentProject property of the Plant application type, which is looked
        /// up by name. Returns null when the type or property is absent or the property returns
        /// null.
        /// </summary>
        private static object GetCurrentPlantProject()
        {
            Type applicationType = FindType("Autodesk.ProcessPower.PlantInstance.PlantApplication", "PnPProjectManagerMgd");
            return applicationType?.GetProperty("CurrentProject")?.GetValue(null);
        }

        /// <summary>
        /// Looks for the type in every loaded assembly first, then asks Type.GetType with the
        /// assembly-qualified name, which may load the assembly. Neither call throws for a missing
        /// type; null is returned.
        /// </summary>
        private static Type FindType(string fullName, string assemblyName)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            return Type.GetType(fullName + ", " + assemblyName, false);
        }

        /// <summary>
        /// Reads a public instance property by name, or null when there is none. The target must
        /// not be null.
        /// </summary>
        private static object GetProperty(object target, string name)
        {
            return target.GetType().GetProperty(name)?.GetValue(target);
        }

        private static string ReadStringProperty(object target, string name)
        {
            return ValueToString(GetProperty(target, name));
        }

        /// <summary>
        /// Reads target[key] through the first public property that reflection reports with exactly
        /// one string index parameter. A getter that throws, for example on an unknown key, gives
        /// null, and no other indexer is tried.
        /// </summary>
        private static object GetIndexedValue(object target, string key)
        {
            foreach (System.Reflection.PropertyInfo property in target.GetType().GetProperties())
            {
                System.Reflection.ParameterInfo[] parameters = property.GetIndexParameters();
                if (parameters.Length != 1 || parameters[0].ParameterType != typeof(string)) continue;
                try
                {
                    return property.GetValue(target, new object[] { key });
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Calls a public parameterless method by name. Returns null when the target is null, the
        /// method is absent, or it returns nothing. Exceptions thrown by the method propagate.
        /// </summary>
        private static object InvokeNoArg(object target, string methodName)
        {
            return target?.GetType().GetMethod(methodName, Type.EmptyTypes)?.Invoke(target, null);
        }

        /// <summary>
        /// Calls the first public Select method that takes one string. Returns null for a null
        /// target, no such method, or any exception.
        /// </summary>
        private static object InvokeSelect(object target, string filter)
        {
            if (target == null) return null;
            var method = target.GetType().GetMethods().FirstOrDefault(m =>
                string.Equals(m.Name, "Select", StringComparison.Ordinal)
                && m.GetParameters().Length == 1
                && m.GetParameters()[0].ParameterType == typeof(string));
            try { return method?.Invoke(target, new object[] { filter }); }
            catch { return null; }
        }

        private static string ReadStringIndex(object target, string key)
        {
            return ValueToString(GetIndexedValue(target, key));
        }

        /// <summary>
        /// Turns a value into non-blank text. null, DBNull and whitespace-only text all become
        /// null, which callers replace with "".
        /// </summary>
        private static string ValueToString(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            string text = value.ToString() ?? "";
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>
        /// Picks a drawing path, preferring the relative column: a rooted relative path is used as
        /// is, otherwise it is joined to the project folder. Next comes the absolute column, then
        /// the bare relative path. Example: relative "PID DWG\A-100.dwg" with folder "C:\Proj"
        /// gives "C:\Proj\PID DWG\A-100.dwg".
        /// </summary>
        private static string ResolveDwgPath(string absolutePath, string relativePath, string projectFolder)
        {
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                if (Path.IsPathRooted(relativePath)) return relativePath;
                if (!string.IsNullOrWhiteSpace(projectFolder))
                    return Path.Combine(projectFolder, relativePath);
            }
            if (!string.IsNullOrWhiteSpace(absolutePath)) return absolutePath;
            return relativePath;
        }

        /// <summary>
        /// Returns the full path, or the input unchanged when GetFullPath rejects it.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }

        /// <summary>
        /// Compares two paths after normalization, ignoring case; a blank path on either side is
        /// never equal. Example: "C:\Proj\a\..\B.dwg" equals "c:\proj\b.dwg".
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            return string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Icon accessor for the cable tray quick menu. It refreshes the theme so the outline
        /// matches the current theme, then draws the icon at 24 px.
        /// </summary>
        public static ImageSource GetCableTrayQuickMenuIcon(string key)
        {
            IconPalette.RefreshTheme();
            return IconFactory.Create(key, 24);
        }

        /// <summary>
        /// Same as the accessor above, but with a size chosen by the caller. Zero or a negative
        /// size throws ArgumentOutOfRangeException before anything is drawn.
        /// </summary>
        public static ImageSource GetSpecQuickAccessIcon(string key, int size = 24)
        {
            if (size <= 0)
                throw new ArgumentOutOfRangeException(nameof(size));
            IconPalette.RefreshTheme();
            return IconFactory.Create(key, size);
        }

        /// <summary>
        /// Stacks the given buttons in one row panel, with row breaks between them so each has its
        /// own line. Example: three buttons give button, break, button, break, button. Each button
        /// is turned horizontal with minimum width 0.
        /// </summary>
        private static void AddButtonRows(RibbonButton[] buttons, RibbonPanelSource source)
        {
            RibbonRowPanel row = new RibbonRowPanel();
            foreach (RibbonButton button in buttons)
            {
                // No break goes before the first button, so there is no empty leading row.
                if (row.Items.Count > 0)
                    row.Items.Add(new RibbonRowBreak());
                button.Orientation = System.Windows.Controls.Orientation.Horizontal;
                button.MinWidth = 0.0;
                row.Items.Add(button);
            }
            source.Items.Add(row);
        }

        /// <summary>
        /// Palette for the ribbon glyphs. Accent colours are semantic and theme-stable:
        /// a tag is always blue, a weld icon always welding-orange, etc. Only the
        /// outline brush follows the theme.
        /// </summary>
        private static class IconPalette
        {
            // Outline brush; follows the active AutoCAD theme. The accent fills never change.
            private static readonly MediaBrush InkLight = Make(0xD8, 0xDC, 0xE3);
            private static readonly MediaBrush InkDark = Make(0x6B, 0x72, 0x80);
            /// <summary>
            /// IconFactory.Create reads this at draw time, and icons already created keep the brush
            /// they were drawn with. A theme change reaches existing icons only through the forced
            /// rebuild queued by OnSystemVariableChanged.
            /// </summary>
            public static MediaBrush Ink = InkDark;

            /// <summary>
            /// Re-read COLORTHEME. 0 (the dark theme) takes the light outline;
            /// any other value takes the dark outline.
            /// </summary>
            public static void RefreshTheme()
            {
                // If COLORTHEME can't be read, the theme stays 1 and the dark outline is used.
                short theme = 1;
                try
                {
                    object value = AcApp.GetSystemVariable("COLORTHEME");
                    // The variable may arrive boxed as short or int; any other type keeps the
                    // default.
                    if (value is short s) theme = s;
                    else if (value is int i) theme = (short)i;
                }
                catch { }
                Ink = theme == 0 ? InkLight : InkDark;
            }

            public static readonly MediaBrush Tag = Make(0x1F, 0x6F, 0xB8);
            public static readonly MediaBrush Number = Make(0x2D, 0x88, 0x81);
            public static readonly MediaBrush Energy = Make(0xD0, 0x8A, 0x2B);
            public static readonly MediaBrush Connector = Make(0xC7, 0x70, 0x36);
            public static readonly MediaBrush Data = Make(0x68, 0x50, 0xB0);
            public static readonly MediaBrush Sync = Make(0x2C, 0x9A, 0x5C);
            public static readonly MediaBrush Weld = Make(0xB7, 0x47, 0x2A);
            public static readonly MediaBrush Neutral = Make(0x5D, 0x6B, 0x7E);
            public static readonly MediaBrush Key = Make(0xD0, 0x8A, 0x2B);
            public static readonly MediaBrush Danger = Make(0xC5, 0x36, 0x36);
            /// <summary>Review toolset palette.</summary>
            public static readonly MediaBrush ReviewMeasure = Make(0x6B, 0xD2, 0xE9);
            public static readonly MediaBrush ReviewMarkup = Make(0xF6, 0xBE, 0x5B);
            public static readonly MediaBrush ReviewAction = Make(0x87, 0xD4, 0xB5);

            /// <summary>Maps an icon key to its accent (or fill) brush.</summary>
            public static MediaBrush For(string key)
            {
                // Keys not listed fall through to Tag. For example, "bridge-lookup", "model-image"
                // and "drawing-create" take the Tag accent.
                switch (key)
                {
                    case "spec-pipe":
                    case "spec-nipple":
                        return Tag;
                    case "spec-flange":
                    case "spec-valve":
                        return Connector;
                    case "spec-olet":
                    case "spec-elbow":
                    case "spec-cross":
                    case "spec-tee":
                        return Number;
                    case "spec-union":
                    case "spec-coupling":
                        return Energy;
                    case "spec-other":
                    case "spec-instrument":
                        return Data;
                    case "spec-plug":
                    case "spec-clamp":
                    case "spec-cap":
                        return Neutral;
                    case "spec-reducer":
                    case "spec-adapter":
                        return Sync;
                    case "spec-strainer":
                        return Weld;
                    case "routing-valve":
                    case "routing-flange":
                        return Connector;
                    case "routing-plane":
                    case "spec-quickbar":
                    case "routing-palette":
                        return Data;
                    case "routing-cancel":
                        return Danger;
                    case "review-fit":
                    case "review-distance":
                    case "review-show-all":
                    case "review-laser":
                    case "review-tools":
                    case "review-reset":
                    case "review-perpendicular":
                    case "review-fit-selection":
                    case "review-properties":
                    case "review-view-style":
                        return ReviewMeasure;
                    case "review-text":
                    case "review-pencil":
                    case "review-arrow":
                    case "review-cloud":
                        return ReviewMarkup;
                    case "review-save":
                    case "review-copy":
                    case "review-done":
                    case "review-new-view":
                    case "review-views":
                    case "review-save-view":
                        return ReviewAction;
                    case "review-undo":
                    case "review-redo":
                        return ReviewMeasure;
                    case "tag-audit":
                    case "macro-batch":
                    case "tag-assign":
                    case "attributes":
                    case "pid-linker":
                    case "tag-takeover":
                    case "tag-audit-project":
                        return Tag;
                    case "user-guide":
                    case "settings":
                    case "tag-settings":
                    case "quick-settings":
                        return Neutral;
                    case "number-opc":
                    case "tag-next":
                    case "number-nozzle":
                        return Number;
                    case "tag-clear":
                    case "weld-blank":
                    case "bridge-warning":
                        return Danger;
                    case "pid-palette-builder":
                    case "component-builder":
                    case "project-standards":
                        return Data;
                    case "pdf-annotator":
                    case "pdf-organizer":
                    case "quick-properties":
                        return Energy;
                    case "pid-class-audit":
                        return Data;
                    case "excel-compare":
                    case "revision-add":
                        return Sync;
                    case "quick-iso":
                        return Sync;
                    case "clipper":
                        return Connector;
                    case "clipper-restore":
                        return Sync;
                    case "cabletray-route":
                        return Connector;
                    case "cabletray-edit":
                    case "cabletray-size":
                    case "cabletray-length":
                    case "cabletray-corner":
                        return Energy;
                    case "cabletray-redraw":
                    case "cabletray-continue":
                        return Sync;
                    case "cabletray-tee":
                    case "cabletray-cross":
                    case "cabletray-bend":
                    case "cabletray-reducer":
                        return Connector;
                    case "cabletray-bom":
                        return Data;
                    case "connector-manager":
                    case "connector-overview":
                        return Connector;
                    case "spec-search":
                    case "color-rules":
                    case "script-studio":
                    case "pipeline-groups":
                    case "data-manager":
                    case "data-validator":
                    case "bridge-setup":
                    case "bridge-sources":
                        return Data;
                    case "sync-open":
                    case "export-dwg":
                    case "drawing-frame":
                    case "sync":
                        return Sync;
                    case "weld-lock":
                    case "weld-lock-all":
                    case "weld-lock-point":
                        return Weld;
                    case "license":
                        return Key;
                    default:
                        return Tag;
                }
            }

            /// <summary>
            /// Frozen solid brushes retain no Freezable events, so thread-agnostic.
            /// </summary>
            private static SolidColorBrush Make(byte r, byte g, byte b)
            {
                // Freezing makes the shared static brushes unmodifiable, so no icon can alter
                // them.
                SolidColorBrush brush = new SolidColorBrush(MediaColor.FromRgb(r, g, b));
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// Draws the ribbon glyphs in code as vector drawings, so they stay crisp
        /// at 16/32 px on High DPI and retint for dark themes. Unknown keys fall
        /// back to a plain accent dot.
        /// </summary>
        private static class IconFactory
        {
            /// <summary>
            /// Draws the icon for a key at the given pixel size. The accent comes from the key and
            /// the outline from the current theme, and IconGlyphs draws inside a 24-unit box scaled
            /// by size / 24. Example: size 16 scales by about 0.667, so a 1.4-unit pen draws about
            /// 0.93 px wide; size 32 scales by about 1.333.
            /// </summary>
            public static MediaImageSource Create(string key, int size)
            {
                MediaBrush accent = IconPalette.For(key);
                MediaBrush ink = IconPalette.Ink;
                MediaPen pen = MakePen(ink, 1.4);
                MediaPen accentPen = MakePen(accent, 1.4);
                MediaPen accentFat = MakePen(accent, 2.0);

                DrawingGroup group = new DrawingGroup
                {
                    // A 24-unit artwork, scaled uniformly so the same drawing call
                    // serves both the 16 px context image and 32 px large image.
                    Transform = new ScaleTransform(size / 24.0, size / 24.0)
                };
                // The drawing commands are stored in the group when the context is disposed at the
                // end of this block.
                using (DrawingContext dc = group.Open())
                {
                    // A transparent background so the drawing always spans the full 24-unit box.
                    dc.DrawRectangle(
                        MediaBrushes.Transparent,
                        null,
                        new MediaRect(0, 0, 24, 24));

                    // Glyphs are drawn on a 20-unit grid; center them in the 24-unit box.
                    dc.PushTransform(new TranslateTransform(2, 2));
                    // The glyph receives both pens and both brushes, so each case can stroke or
                    // fill in ink or accent.
                    RibbonSetup.IconGlyphs.Draw(key, dc, pen, accentPen, accentFat, ink, accent);
                    dc.Pop();
                }
                // Freezing the group and the image makes them read-only and usable from any
                // thread.
                group.Freeze();

                MediaDrawingImage image = new MediaDrawingImage(group);
                image.Freeze();
                return image;
            }

            /// <summary>
            /// Round caps and joins soften short strokes and corners at small sizes. The pen is
            /// frozen like the brushes.
            /// </summary>
            private static MediaPen MakePen(MediaBrush brush, double thickness)
            {
                MediaPen pen = new MediaPen(brush, thickness)
                {
                    StartLineCap = MediaPenLineCap.Round,
                    EndLineCap = MediaPenLineCap.Round,
                    LineJoin = MediaPenLineJoin.Round
                };
                pen.Freeze();
                return pen;
            }
        }

        /// <summary>
        /// Glyph artwork for every icon key, drawn on a 20-unit grid that IconFactory offsets by 2
        /// units inside the 24-unit box.
        /// </summary>
        private static class IconGlyphs
        {
            /// <summary>
            /// Draws one glyph. ink and accent stroke outlines, accentFat strokes emphasis at 2.0
            /// units, and inkBrush and accentBrush fill shapes. Unknown keys get a filled accent
            /// circle of radius 5 at the grid centre.
            /// </summary>
            public static void Draw(string key, DrawingContext dc, MediaPen ink, MediaPen accent, MediaPen accentFat, MediaBrush inkBrush, MediaBrush accentBrush)
            {
                switch (key)
                {
                    case "cable-basket":
                        dc.DrawGeometry(null, ink, Path("M1,3 L1,12 L7,18 L19,12 L19,3 M1,12 L13,6 L19,12 M7,18 L7,9 L1,3 L13,0 L19,3 L7,9"));
                        dc.DrawGeometry(null, accent, Path("M4,6 L16,1.5 M7,9 L19,3 M7,13 L19,7 M4,15 L16,9 M10,7.5 L10,16.5 M14,5.5 L14,14.5"));
                        break;
                    case "cabletray-route":
                        dc.DrawGeometry(null, ink, Path("M2,17 L2,7 L10,7 L10,2 L18,2"));
                        // Each 3-unit square is centred on a vertex of the route path above; for
                        // example, (0.5,15.5) to (3.5,18.5) surrounds (2,17).
                        dc.DrawRectangle(inkBrush, null, new MediaRect(.5, 15.5, 3, 3));
                        dc.DrawRectangle(inkBrush, null, new MediaRect(.5, 5.5, 3, 3));
                        dc.DrawRectangle(inkBrush, null, new MediaRect(8.5, 5.5, 3, 3));
                        dc.DrawGeometry(accentBrush, null, Path("M8,19 L9,15 L17,7 L20,10 L12,18 Z"));
                        dc.DrawGeometry(null, ink, Path("M9,15 L12,18 M15,9 L18,12"));
                        break;
                    case "cabletray-edit":
                        dc.DrawGeometry(null, ink, Path("M1,4 L12,4 L12,11 L1,11 Z M4,4 L4,11 M8,4 L8,11"));
                        dc.DrawGeometry(accentBrush, null, Path("M8,19 L9,15 L17,7 L20,10 L12,18 Z"));
                        dc.DrawGeometry(null, ink, Path("M9,15 L12,18 M15,9 L18,12"));
                        break;
                    case "cabletray-size":
                        dc.DrawGeometry(null, ink, Path("M2,5 L2,13 L18,13 L18,5 M5,5 L5,10 L15,10 L15,5"));
                        dc.DrawGeometry(null, accent, Path("M2,18 L18,18 M5,15 L2,18 L5,21 M15,15 L18,18 L15,21"));
                        break;
                    case "cabletray-length":
                        dc.DrawGeometry(null, ink, Path("M1,3 L19,3 L19,10 L1,10 Z M5,3 L5,10 M10,3 L10,10 M15,3 L15,10"));
                        dc.DrawGeometry(null, accent, Path("M1,17 L19,17 M4,14 L1,17 L4,20 M16,14 L19,17 L16,20"));
                        break;
                    case "cabletray-corner":
                        dc.DrawGeometry(null, ink, Path("M1,5 L11,5 L11,19 M1,10 L6,10 L6,19"));
                        dc.DrawGeometry(null, accent, Path("M10,6 L18,6 M15,3 L18,6 L15,9 M14,6 L14,14 M11,11 L14,14 L17,11"));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(8.5, 7.5), 2, 2);
                        break;
                    case "cabletray-continue":
                        dc.DrawGeometry(null, ink, Path("M1,6 L10,6 L10,14 L1,14 M4,6 L4,14 M8,6 L8,14"));
                        dc.DrawGeometry(null, accentFat, Path("M10,10 L19,10 M15,6 L19,10 L15,14"));
                        break;
                    case "cabletray-bend":
                        dc.DrawGeometry(null, ink, Path("M1,5 L9,5 Q18,5 18,14 L18,19 M1,11 L9,11 Q12,11 12,14 L12,19"));
                        dc.DrawGeometry(null, accent, Path("M4,5 L4,11 M9,5 L9,11 M14.5,7 L10.5,12 M18,15 L12,15"));
                        break;
                    case "cabletray-cross":
                        dc.DrawGeometry(null, ink, Path("M7,1 L13,1 L13,7 L19,7 L19,13 L13,13 L13,19 L7,19 L7,13 L1,13 L1,7 L7,7 Z"));
                        dc.DrawGeometry(null, accent, Path("M7,4 L13,4 M16,7 L16,13 M7,16 L13,16 M4,7 L4,13"));
                        break;
                    case "cabletray-tee":
                        dc.DrawGeometry(null, ink, Path("M1,4 L19,4 L19,10 L13,10 L13,19 L7,19 L7,10 L1,10 Z"));
                        dc.DrawGeometry(null, accent, Path("M4,4 L4,10 M16,4 L16,10 M7,14 L13,14 M7,18 L13,18"));
                        break;
                    case "cabletray-reducer":
                        dc.DrawGeometry(null, ink, Path("M1,3 L6,3 L14,7 L19,7 M1,17 L6,17 L14,13 L19,13 M1,3 L1,17 M19,7 L19,13"));
                        dc.DrawGeometry(null, accent, Path("M4,3 L4,17 M8,4 L8,16 M12,6 L12,14 M16,7 L16,13"));
                        break;
                    case "cabletray-redraw":
                        dc.DrawGeometry(null, ink, Path("M4,8 L12,8 L12,15 L4,15 Z M8,8 L8,15"));
                        // The large-arc flag makes the accent arc sweep more than half a circle
                        // from (2,8) to (4,18), and the corner at (2,8) forms its arrow.
                        dc.DrawGeometry(null, accent, Path("M2,8 A8,8 0 1 1 4,18 M2,2 L2,8 L8,8"));
                        break;
                    case "cabletray-bom":
                        dc.DrawRoundedRectangle(null, ink, new MediaRect(1, 1, 18, 18), 1, 1);
                        dc.DrawGeometry(null, ink, Path("M1,6 L19,6 M1,11 L19,11 M1,15 L19,15 M7,6 L7,19 M14,6 L14,19"));
                        dc.DrawGeometry(null, accentFat, Path("M4,3.5 L16,3.5 M3.5,8.5 L4.5,8.5 M3.5,13 L4.5,13 M3.5,17 L4.5,17"));
                        break;
                    // Review toolset: an outlined source drawing with an accent overlay.
                    case "review-fit":
                    case "review-fit-selection":
                        dc.DrawGeometry(null, ink, Path("M1,7 L1,1 L7,1 M13,1 L19,1 L19,7 M19,13 L19,19 L13,19 M7,19 L1,19 L1,13"));
                        // Both keys share the corner brackets; only the centre mark differs.
                        if (key == "review-fit-selection")
                        {
                            dc.DrawEllipse(null, accent, new MediaPoint(10, 10), 4, 4);
                            dc.DrawGeometry(null, accent, Path("M10,4 L10,7 M10,13 L10,16 M4,10 L7,10 M13,10 L16,10"));
                        }
                        else
                        {
                            dc.DrawRectangle(null, accent, new MediaRect(5, 5, 10, 10));
                        }
                        break;
                    case "review-properties":
                        dc.DrawRoundedRectangle(null, ink, new MediaRect(1, 2, 18, 16), 1, 1);
                        dc.DrawGeometry(null, ink, Path("M7,2 L7,18 M1,7 L19,7 M1,12 L19,12"));
                        dc.DrawGeometry(null, accent, Path("M10,4.5 L16,4.5 M10,9.5 L16,9.5 M10,14.5 L14,14.5"));
                        break;
                    case "review-reset":
                        dc.DrawGeometry(null, accent, Path("M2,8 A8,8 0 1 1 4,17 M2,2 L2,8 L8,8"));
                        dc.DrawGeometry(null, ink, Path("M7,11 L10,8 L13,11 L13,15 L7,15 Z"));
                        break;
                    case "review-show-all":
                        // Two quadratic curves with control points (10,-2) and (10,22) form a
                        // closed eye outline; the upper control point lies above the grid.
                        dc.DrawGeometry(null, ink, Path("M0,10 Q10,-2 20,10 Q10,22 0,10 Z"));
                        dc.DrawEllipse(null, accent, new MediaPoint(10, 10), 3.5, 3.5);
                        break;
                    case "review-view-style":
                        dc.DrawGeometry(null, ink, Path("M10,1 L19,6 L19,15 L10,20 L1,15 L1,6 Z M1,6 L10,11 L19,6 M10,11 L10,20"));
                        dc.DrawGeometry(null, accent, Path("M10,1 L10,11"));
                        break;
                    case "review-color-mode":
                        dc.DrawGeometry(null, ink, Path("M10,1 C4,1 0,5 0,10 C0,16 5,20 10,20 C14,20 15,16 12,14 C10,12 13,10 17,11 C22,12 21,1 10,1 Z"));
                        // Fixed palette brushes are used instead of the key's accent, so the three
                        // dots keep distinct colours.
                        dc.DrawEllipse(IconPalette.Tag, null, new MediaPoint(5, 7), 1.8, 1.8);
                        dc.DrawEllipse(IconPalette.Sync, null, new MediaPoint(10, 4.5), 1.8, 1.8);
                        dc.DrawEllipse(IconPalette.Energy, null, new MediaPoint(15.5, 6), 1.8, 1.8);
                        break;
                    case "review-distance":
                        dc.DrawGeometry(null, ink, Path("M2,5 L2,18 M18,5 L18,18"));
                        dc.DrawGeometry(null, accent, Path("M2,11 L18,11 M5,8 L2,11 L5,14 M15,8 L18,11 L15,14"));
                        break;
                    case "review-perpendicular":
                        dc.DrawGeometry(null, ink, Path("M1,17 L19,17 M4,19 L6,17 M10,19 L12,17 M16,19 L18,17"));
                        dc.DrawGeometry(null, accent, Path("M10,2 L10,17 M7,5 L10,2 L13,5 M10,12 L15,12 L15,17"));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(10, 2), 1.3, 1.3);
                        break;
                    case "review-laser":
                        dc.DrawGeometry(null, ink, Path("M1,4 L1,18 L19,18 M15,1 L19,1 L19,5"));
                        dc.DrawGeometry(null, accent, Path("M8,11 L8,2 M8,11 L18,11 M8,11 L3,16 M6,4 L8,2 L10,4 M16,9 L18,11 L16,13"));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(8, 11), 1.8, 1.8);
                        break;
                    case "review-pencil":
                        dc.DrawGeometry(null, ink, Path("M2,18 L7,17 L18,6 L14,2 L3,13 Z M3,13 L7,17 M12,4 L16,8"));
                        dc.DrawGeometry(null, accentFat, Path("M10,18 C12,14 15,20 19,16"));
                        break;
                    case "review-arrow":
                        dc.DrawGeometry(null, ink, Path("M2,18 L17,3"));
                        dc.DrawGeometry(null, accentFat, Path("M8,3 L18,2 L17,12"));
                        break;
                    case "review-text":
                        dc.DrawGeometry(null, ink, Path("M2,6 L2,2 L18,2 L18,6"));
                        dc.DrawGeometry(null, accentFat, Path("M10,2 L10,18 M6,18 L14,18"));
                        break;
                    case "review-cloud":
                        dc.DrawGeometry(null, accent, Path("M3,5 Q1,1 6,3 Q9,0 12,3 Q17,0 17,5 Q21,5 18,9 Q21,12 18,14 Q20,19 15,17 Q12,21 9,18 Q5,21 4,17 Q0,18 2,13 Q-1,10 2,8 Q0,5 3,5 Z"));
                        break;
                    case "review-undo":
                    case "review-redo":
                        // Redo reuses the undo glyph mirrored: the matrix maps x to 20 - x, so
                        // (3,7) becomes (17,7). The Pop below removes the mirror, again only for
                        // redo.
                        if (key == "review-redo")
                            dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, 20, 0));
                        dc.DrawGeometry(null, ink, Path("M3,7 L12,7 C20,7 20,17 12,17 L8,17"));
                        dc.DrawGeometry(null, accentFat, Path("M7,2 L2,7 L7,12"));
                        if (key == "review-redo") dc.Pop();
                        break;
                    case "review-views":
                    case "review-new-view":
                    case "review-save-view":
                        dc.DrawRoundedRectangle(null, ink, new MediaRect(1, 5, 18, 13), 1.5, 1.5);
                        dc.DrawGeometry(null, ink, Path("M5,5 L7,2 L13,2 L15,5"));
                        if (key == "review-new-view")
                        {
                            dc.DrawGeometry(null, accentFat, Path("M10,8 L10,15 M6.5,11.5 L13.5,11.5"));
                        }
                        else
                        {
                            dc.DrawEllipse(null, accent, new MediaPoint(10, 11.5), 4, 4);
                            if (key == "review-save-view")
                                dc.DrawGeometry(null, accentFat, Path("M13,16 L15,18 L20,12"));
                        }
                        break;
                    case "review-save":
                    case "review-copy":
                        dc.DrawGeometry(null, ink, Path("M2,1 L15,1 L19,5 L19,19 L2,19 Z M6,1 L6,7 L14,7 L14,1 M6,19 L6,12 L15,12 L15,19"));
                        if (key == "review-copy")
                            dc.DrawGeometry(null, accentFat, Path("M12,10 L19,10 M16,7 L19,10 L16,13"));
                        else
                            dc.DrawGeometry(null, accentFat, Path("M8,14 L10,16 L14,12"));
                        break;
                    case "review-done":
                        dc.DrawGeometry(null, accentFat, Path("M2,10 L8,16 L19,4"));
                        break;
                    case "review-tools":
                        dc.DrawGeometry(null, ink, Path("M1,4 L1,18 L19,18 M5,15 L15,5"));
                        dc.DrawGeometry(null, accent, Path("M9,3 L16,3 L16,10 M5,18 L5,15 M10,18 L10,15 M15,18 L15,15"));
                        break;
                    case "pid-class-audit":
                        dc.DrawRectangle(null, ink, new MediaRect(6, 1, 7, 4));
                        dc.DrawGeometry(null, ink, Path("M9.5,5 L9.5,8 L3,8 L3,11 M9.5,8 L16,8 L16,11"));
                        dc.DrawRectangle(null, ink, new MediaRect(0, 11, 6, 5));
                        dc.DrawGeometry(null, accentFat, Path("M10,14 L13,17 L19,11"));
                        break;
                    case "pid-palette-builder":
                        dc.DrawGeometry(null, ink, Path("M1,3 L8,3 L8,17 L1,17 Z M11,3 L18,3 L18,17 L11,17 Z"));
                        dc.DrawEllipse(null, accent, new MediaPoint(4.5, 7), 1.8, 1.8);
                        dc.DrawGeometry(null, accent, Path("M2.5,13 L4.5,10 L6.5,13"));
                        dc.DrawGeometry(null, accentFat, Path("M12.5,7 L16.5,7 M14.5,5 L14.5,9 M12.5,13 L16.5,13"));
                        break;
                    case "component-builder":
                        dc.DrawGeometry(null, ink, Path("M4,5 L10,2 L16,5 L16,13 L10,16 L4,13 Z M4,5 L10,8 L16,5 M10,8 L10,16"));
                        dc.DrawGeometry(null, accentFat, Path("M0,8 L4,8 M16,8 L20,8"));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(1, 8), 1.5, 1.5);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(19, 8), 1.5, 1.5);
                        break;
                    case "project-standards":
                        dc.DrawGeometry(null, ink, Path("M1,1 L9,1 L13,5 L13,19 L1,19 Z M9,1 L9,5 L13,5"));
                        dc.DrawGeometry(null, ink, Path("M4,8 L10,8 M4,12 L10,12 M4,16 L8,16"));
                        dc.DrawRoundedRectangle(null, accent, new MediaRect(16, 3, 4, 16), 0.6, 0.6);
                        dc.DrawGeometry(null, accent, Path("M16,7 L18.5,7 M16,11 L18,11 M16,15 L18.5,15"));
                        break;
                    case "excel-compare":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 2, 8, 12));
                        dc.DrawRectangle(null, ink, new MediaRect(11, 2, 8, 12));
                        dc.DrawGeometry(null, ink, Path("M0,6 L8,6 M0,10 L8,10 M4,2 L4,14 M11,6 L19,6 M11,10 L19,10 M15,2 L15,14"));
                        dc.DrawGeometry(null, accentFat, Path("M3,18 L16,18 M5,16 L3,18 L5,20 M14,16 L16,18 L14,20"));
                        break;
                    case "pid-linker":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 1, 7, 12));
                        dc.DrawGeometry(null, ink, Path("M0,5 L7,5 M0,9 L7,9 M10,6 L12,6 L12,3 L18,9 L18,3 L12,9 L12,6 M18,6 L20,6"));
                        dc.DrawGeometry(null, accentFat, Path("M3.5,15 L3.5,18 L15,18 L15,11 M1.5,17 L3.5,15 L5.5,17 M13,13 L15,11 L17,13"));
                        break;
                    case "pdf-annotator":
                        dc.DrawGeometry(null, ink, Path("M2,1 L11,1 L16,6 L16,9 M11,1 L11,6 L16,6 M2,1 L2,19 L9,19 M5,9 L10,9 M5,13 L8,13"));
                        dc.DrawGeometry(null, accent, Path("M10,16 L16,10 L19,13 L13,19 L9,20 Z M14,12 L17,15"));
                        break;
                    case "pdf-organizer":
                        dc.DrawGeometry(null, ink, Path("M2,1 L11,1 L16,6 L16,9 M11,1 L11,6 L16,6 M2,1 L2,19 L9,19 M5,9 L10,9 M5,13 L9,13"));
                        dc.DrawGeometry(null, accentFat, Path("M13,11 C17,9 20,12 19,16 M19,16 L19,12 M19,16 L15,16 M17,19 C13,21 10,18 11,14 M11,14 L11,18 M11,14 L15,14"));
                        break;
                    case "revision-add":
                        dc.DrawGeometry(null, ink, Path("M2,1 L12,1 L16,5 L16,10 M12,1 L12,5 L16,5 M2,1 L2,19 L9,19 M5,8 L12,8 M5,12 L9,12"));
                        dc.DrawEllipse(null, accent, new MediaPoint(14.5, 15.5), 4.5, 4.5);
                        dc.DrawGeometry(null, accentFat, Path("M14.5,13 L14.5,18 M12,15.5 L17,15.5"));
                        break;
                    case "drawing-create":
                        // The white fill covers anything behind the page, so the plus sign sits on
                        // a clean sheet.
                        dc.DrawGeometry(MediaBrushes.White, ink, Path("M2,1 L12,1 L17,6 L17,19 L2,19 Z"));
                        dc.DrawGeometry(null, ink, Path("M12,1 L12,6 L17,6"));
                        dc.DrawLine(accentFat, new MediaPoint(9.5, 9), new MediaPoint(9.5, 16));
                        dc.DrawLine(accentFat, new MediaPoint(6, 12.5), new MediaPoint(13, 12.5));
                        break;
                    case "tag-assign":
                        Tag(dc, ink);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(2.5, 10), 1.2, 1.2);
                        dc.DrawGeometry(accentBrush, null, Path("M7,7 L12,10 L7,13 Z"));
                        break;
                    case "tag-audit":
                        Tag(dc, ink);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(2.5, 10), 1.2, 1.2);
                        dc.DrawGeometry(null, accentFat, Path("M6,11 L8.5,13.5 L13,8"));
                        break;
                    case "tag-audit-project":
                        dc.DrawGeometry(MediaBrushes.White, ink, Path("M0,4 L4,4 L5.5,6 L18,6 L18,17 L0,17 Z"));
                        dc.DrawGeometry(MediaBrushes.White, ink, Path("M3,9 L11,9 L15,12.5 L11,16 L3,16 Z"));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(5, 12.5), .9, .9);
                        break;
                    case "tag-settings":
                        Tag(dc, ink);
                        // This key's accent is Neutral and colours the gear, so the tag's dot uses
                        // the Tag brush directly.
                        dc.DrawEllipse(IconPalette.Tag, null, new MediaPoint(2.5, 10), 1.2, 1.2);
                        Gear(dc, accentBrush, 14.5, 13, 3.5);
                        break;
                    case "tag-next":
                        Tag(dc, ink);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(2.5, 10), 1.2, 1.2);
                        dc.DrawGeometry(null, accentFat, Path("M7,6 L11,10 L7,14"));
                        dc.DrawGeometry(null, accentFat, Path("M11,6 L15,10 L11,14"));
                        break;
                    case "tag-clear":
                        Tag(dc, ink);
                        // tag-clear's accent is Danger, so the dot uses the Tag brush and only the
                        // strike line takes the accent.
                        dc.DrawEllipse(IconPalette.Tag, null, new MediaPoint(2.5, 10), 1.2, 1.2);
                        dc.DrawLine(accentFat, new MediaPoint(0, 17), new MediaPoint(17, 3));
                        break;
                    case "tag-takeover":
                        // Two opposing arrows; the accent one points to the native side.
                        dc.DrawLine(ink, new MediaPoint(0, 7), new MediaPoint(13, 7));
                        dc.DrawGeometry(inkBrush, null, Path("M11,4 L16,7 L11,10 Z"));
                        dc.DrawLine(accent, new MediaPoint(17, 13), new MediaPoint(4, 13));
                        dc.DrawGeometry(accentBrush, null, Path("M6,10 L1,13 L6,16 Z"));
                        break;
                    case "quick-properties":
                        dc.DrawGeometry(accentBrush, null, Path("M4,1 L0,9 L3,9 L1,17 L7,7 L4,7 L6,1 Z"));
                        dc.DrawLine(ink, new MediaPoint(9, 5), new MediaPoint(17, 5));
                        dc.DrawLine(ink, new MediaPoint(9, 10), new MediaPoint(17, 10));
                        dc.DrawLine(ink, new MediaPoint(9, 15), new MediaPoint(15, 15));
                        break;
                    case "quick-settings":
                        dc.DrawLine(ink, new MediaPoint(0, 5), new MediaPoint(11, 5));
                        dc.DrawLine(ink, new MediaPoint(0, 10), new MediaPoint(11, 10));
                        dc.DrawLine(ink, new MediaPoint(0, 15), new MediaPoint(9, 15));
                        Gear(dc, accentBrush, 15, 14, 4);
                        break;
                    case "quick-iso":
                        dc.DrawGeometry(null, ink, Path("M1,14 L6,5 L12,8 L17,1"));
                        dc.DrawGeometry(null, ink, Path("M1,14 L8,18 L17,12 L17,1"));
                        dc.DrawLine(accentFat, new MediaPoint(6, 5), new MediaPoint(8, 18));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(17, 1), 1.6, 1.6);
                        break;
                    case "number-nozzle":
                        dc.DrawRectangle(null, ink, new MediaRect(2, 3, 6, 2.5));
                        dc.DrawRectangle(null, ink, new MediaRect(3.5, 5.5, 3, 8.5));
                        dc.DrawRectangle(null, ink, new MediaRect(1, 14, 8, 2.5));
                        dc.DrawLine(accent, new MediaPoint(11, 5), new MediaPoint(11, 16));
                        dc.DrawLine(accent, new MediaPoint(15, 5), new MediaPoint(15, 16));
                        dc.DrawLine(accent, new MediaPoint(10, 8), new MediaPoint(16, 8));
                        dc.DrawLine(accent, new MediaPoint(10, 13), new MediaPoint(16, 13));
                        break;
                    case "number-opc":
                        dc.DrawGeometry(null, ink, Path("M0,5 L7,5 L11,10 L7,15 L0,15 Z"));
                        dc.DrawLine(accent, new MediaPoint(12, 5), new MediaPoint(12, 16));
                        dc.DrawLine(accent, new MediaPoint(16, 5), new MediaPoint(16, 16));
                        dc.DrawLine(accent, new MediaPoint(11, 8), new MediaPoint(17, 8));
                        dc.DrawLine(accent, new MediaPoint(11, 13), new MediaPoint(17, 13));
                        break;
                    case "connector-manager":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 4, 17, 12));
                        dc.DrawLine(ink, new MediaPoint(0, 7), new MediaPoint(17, 7));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(5, 11.5), 2, 2);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(12, 11.5), 2, 2);
                        dc.DrawLine(accent, new MediaPoint(7, 11.5), new MediaPoint(10, 11.5));
                        break;
                    case "connector-overview":
                        dc.DrawLine(ink, new MediaPoint(3, 4), new MediaPoint(14, 4));
                        dc.DrawLine(ink, new MediaPoint(3, 4), new MediaPoint(8.5, 15));
                        dc.DrawLine(ink, new MediaPoint(14, 4), new MediaPoint(8.5, 15));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(3, 4), 1.8, 1.8);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(14, 4), 1.8, 1.8);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(8.5, 15), 1.8, 1.8);
                        break;
                    case "data-manager":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 17, 14));
                        dc.DrawLine(ink, new MediaPoint(0, 7.5), new MediaPoint(17, 7.5));
                        dc.DrawLine(ink, new MediaPoint(0, 12.5), new MediaPoint(17, 12.5));
                        dc.DrawLine(ink, new MediaPoint(6, 3), new MediaPoint(6, 17));
                        dc.DrawLine(ink, new MediaPoint(11.5, 3), new MediaPoint(11.5, 17));
                        dc.DrawRectangle(accentBrush, null, new MediaRect(.5, 8, 16, 4));
                        break;
                    case "pipeline-groups":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 13, 14));
                        dc.DrawLine(ink, new MediaPoint(0, 7.5), new MediaPoint(13, 7.5));
                        dc.DrawLine(ink, new MediaPoint(0, 12.5), new MediaPoint(13, 12.5));
                        dc.DrawLine(ink, new MediaPoint(4.5, 3), new MediaPoint(4.5, 17));
                        dc.DrawLine(ink, new MediaPoint(8.5, 3), new MediaPoint(8.5, 17));
                        dc.DrawGeometry(null, accentFat, Path("M11,5 L15,5 L15,10 L18,10 L18,15 L14,15"));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(11, 5), 1.4, 1.4);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(18, 10), 1.4, 1.4);
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(14, 15), 1.4, 1.4);
                        break;
                    case "data-validator":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 13, 14));
                        dc.DrawLine(ink, new MediaPoint(0, 7.5), new MediaPoint(13, 7.5));
                        dc.DrawLine(ink, new MediaPoint(0, 12.5), new MediaPoint(13, 12.5));
                        dc.DrawLine(ink, new MediaPoint(4.5, 3), new MediaPoint(4.5, 17));
                        dc.DrawLine(ink, new MediaPoint(8.5, 3), new MediaPoint(8.5, 17));
                        dc.DrawGeometry(null, accentFat, Path("M11,12 L14,15 L18,8"));
                        break;
                    case "color-rules":
                        // A table row whose three cells carry different colours.
                        dc.DrawRectangle(IconPalette.Tag, null, new MediaRect(0, 6, 6, 7));
                        dc.DrawRectangle(IconPalette.Sync, null, new MediaRect(6.5, 6, 6, 7));
                        dc.DrawRectangle(IconPalette.Weld, null, new MediaRect(13, 6, 6, 7));
                        // The outline is drawn after the three fills, so they don't cover it.
                        dc.DrawRectangle(null, ink, new MediaRect(0, 6, 19, 7));
                        dc.DrawLine(ink, new MediaPoint(6.25, 4), new MediaPoint(6.25, 15));
                        dc.DrawLine(ink, new MediaPoint(12.75, 4), new MediaPoint(12.75, 15));
                        break;
                    case "spec-search":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 13, 14));
                        dc.DrawLine(ink, new MediaPoint(0, 7.5), new MediaPoint(13, 7.5));
                        dc.DrawLine(ink, new MediaPoint(0, 12.5), new MediaPoint(13, 12.5));
                        dc.DrawLine(ink, new MediaPoint(4.5, 3), new MediaPoint(4.5, 17));
                        dc.DrawEllipse(null, accentFat, new MediaPoint(14, 13), 3.2, 3.2);
                        dc.DrawLine(accentFat, new MediaPoint(16.3, 15.3), new MediaPoint(19, 18));
                        break;
                    case "spec-quickbar":
                        dc.DrawRoundedRectangle(null, ink, new MediaRect(1, 1, 18, 18), 2, 2);
                        dc.DrawLine(ink, new MediaPoint(1, 5), new MediaPoint(19, 5));
                        dc.DrawRoundedRectangle(accentBrush, null, new MediaRect(4.0, 8.0, 4.0, 3.0), 0.5, 0.5);
                        dc.DrawRoundedRectangle(accentBrush, null, new MediaRect(4.0, 14.0, 4.0, 3.0), 0.5, 0.5);
                        dc.DrawGeometry(accentBrush, null, Path("M14,7 L10,13 L13,13 L11,18 L18,11 L14,11 L17,7 Z"));
                        break;
                    case "script-studio":
                        dc.DrawGeometry(MediaBrushes.White, ink, Path("M1,1 L10,1 L13,4 L13,19 L1,19 Z"));
                        dc.DrawGeometry(null, ink, Path("M10,1 L10,4 L13,4"));
                        dc.DrawGeometry(null, accent, Path("M5,7 L3,9.5 L5,12 M9,7 L11,9.5 L9,12"));
                        dc.DrawLine(ink, new MediaPoint(3.5, 15.5), new MediaPoint(9.5, 15.5));
                        // A cylinder at x 14, y 9, 6 wide and 10 tall, beside the page.
                        Cylinder(dc, accentBrush, ink, 14, 9, 6, 10);
                        break;
                    case "weld-lock":
                        dc.DrawLine(ink, new MediaPoint(0, 13), new MediaPoint(17, 13));
                        dc.DrawLine(ink, new MediaPoint(0, 17), new MediaPoint(17, 17));
                        dc.DrawLine(accent, new MediaPoint(9, 11), new MediaPoint(9, 19));
                        dc.DrawRectangle(accentBrush, null, new MediaRect(5, 5, 8, 5));
                        // The lock shackle is an arc of radius 2.5 between the two uprights,
                        // stroked with its own 1.5-unit accent pen.
                        dc.DrawGeometry(null, MakeStrokePen(accentBrush, 1.5), Path("M6.5,5 L6.5,3 A2.5,2.5 0 0 1 11.5,3 L11.5,5"));
                        break;
                    case "weld-lock-point":
                        dc.DrawLine(ink, new MediaPoint(0, 13), new MediaPoint(17, 13));
                        dc.DrawLine(ink, new MediaPoint(0, 17), new MediaPoint(17, 17));
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(3, 13), 2.2, 2.2);
                        dc.DrawLine(accent, new MediaPoint(3, 13), new MediaPoint(9, 7));
                        dc.DrawRectangle(accentBrush, null, new MediaRect(9, 4, 7, 5));
                        dc.DrawGeometry(null, MakeStrokePen(accentBrush, 1.4), Path("M10.5,4 L10.5,2.5 A2,2 0 0 1 14.5,2.5 L14.5,4"));
                        break;
                    case "weld-lock-all":
                        dc.DrawLine(ink, new MediaPoint(0, 5), new MediaPoint(17, 5));
                        dc.DrawLine(ink, new MediaPoint(0, 8), new MediaPoint(17, 8));
                        dc.DrawLine(ink, new MediaPoint(0, 13), new MediaPoint(17, 13));
                        dc.DrawLine(ink, new MediaPoint(0, 16), new MediaPoint(17, 16));
                        dc.DrawLine(accent, new MediaPoint(4, 3), new MediaPoint(4, 10));
                        dc.DrawLine(accent, new MediaPoint(11, 3), new MediaPoint(11, 10));
                        dc.DrawLine(accent, new MediaPoint(6, 11), new MediaPoint(6, 18));
                        dc.DrawLine(accent, new MediaPoint(13, 11), new MediaPoint(13, 18));
                        break;
                    case "weld-blank":
                        dc.DrawLine(ink, new MediaPoint(0, 13), new MediaPoint(17, 13));
                        dc.DrawLine(ink, new MediaPoint(0, 17), new MediaPoint(17, 17));
                        dc.DrawLine(accentFat, new MediaPoint(4, 3), new MediaPoint(12, 9));
                        dc.DrawLine(accentFat, new MediaPoint(12, 3), new MediaPoint(4, 9));
                        break;
                    case "sync":
                        // Example: cx 8, cy 10, r 7 runs the ink arc from about (1.42, 12.38) to
                        // (11.99, 4.26).
                        CircularArrows(dc, ink, accent, accentBrush, inkBrush, 8, 10, 7);
                        break;
                    case "sync-open":
                        CircularArrows(dc, ink, accent, accentBrush, inkBrush, 6, 10, 5.5);
                        dc.DrawRectangle(null, ink, new MediaRect(13, 3, 7, 13));
                        dc.DrawLine(ink, new MediaPoint(13, 7), new MediaPoint(20, 7));
                        // The small square uses the fixed Neutral brush, whatever the key's
                        // accent.
                        dc.DrawRectangle(IconPalette.Neutral, null, new MediaRect(14.5, 4.5, 1.4, 1.4));
                        break;
                    case "bridge-setup":
                        Cylinder(dc, accentBrush, ink, 0, 3, 13, 14);
                        // The gear uses the Neutral brush while the cylinder takes the key's
                        // accent.
                        Gear(dc, IconPalette.Neutral, 16, 15, 3.5);
                        break;
                    case "bridge-sources":
                        Cylinder(dc, accentBrush, ink, 2, 1, 13, 7);
                        Cylinder(dc, accentBrush, ink, 2, 11, 13, 7);
                        break;
                    case "bridge-lookup":
                        // Here the cylinder is Neutral and the magnifier takes the accent, which
                        // for this key is the Tag default.
                        Cylinder(dc, IconPalette.Neutral, ink, 0, 2, 12, 15);
                        dc.DrawEllipse(null, accentFat, new MediaPoint(14, 13), 3.2, 3.2);
                        dc.DrawLine(accentFat, new MediaPoint(16.3, 15.3), new MediaPoint(19, 18));
                        break;
                    case "bridge-warning":
                        dc.DrawGeometry(accentBrush, null, Path("M8.5,1 L17,17 L0,17 Z"));
                        // A white pen and a white dot draw the exclamation mark over the accent
                        // triangle; this key's accent is Danger.
                        MediaPen warningSymbolPen = MakeStrokePen(MediaBrushes.White, 2.0);
                        dc.DrawLine(warningSymbolPen, new MediaPoint(8.5, 7), new MediaPoint(8.5, 12));
                        dc.DrawEllipse(MediaBrushes.White, null, new MediaPoint(8.5, 14.5), .9, .9);
                        break;
                    case "export-dwg":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 10, 14));
                        dc.DrawLine(ink, new MediaPoint(2, 7), new MediaPoint(8, 7));
                        dc.DrawLine(ink, new MediaPoint(2, 10), new MediaPoint(8, 10));
                        dc.DrawLine(ink, new MediaPoint(2, 13), new MediaPoint(6, 13));
                        dc.DrawLine(accentFat, new MediaPoint(11, 10), new MediaPoint(17, 10));
                        dc.DrawGeometry(accentBrush, null, Path("M15,7 L19,10 L15,13 Z"));
                        break;
                    case "model-image":
                        dc.DrawGeometry(null, ink, Path("M1,6 L5,6 L7,3 L12,3 L14,6 L18,6 L18,16 L1,16 Z"));
                        dc.DrawEllipse(null, accentFat, new MediaPoint(9.5, 10.5), 3.4, 3.4);
                        break;
                    case "drawing-frame":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 19, 14));
                        dc.DrawRectangle(null, ink, new MediaRect(2.5, 5.5, 14, 9));
                        dc.DrawRectangle(accentBrush, null, new MediaRect(10.5, 10.5, 6, 4));
                        // White 1-unit lines are drawn over the filled accent rectangle, so they
                        // stay visible against it.
                        dc.DrawLine(MakeStrokePen(MediaBrushes.White, 1.0), new MediaPoint(11.7, 12), new MediaPoint(15.3, 12));
                        dc.DrawLine(MakeStrokePen(MediaBrushes.White, 1.0), new MediaPoint(11.7, 13.2), new MediaPoint(14.2, 13.2));
                        break;
                    case "clipper-restore":
                    case "clipper":
                        dc.DrawGeometry(null, ink, Path("M2,6 L10,2 L18,6 L18,15 L10,19 L2,15 Z M2,6 L10,10 L18,6 M10,10 L10,19"));
                        dc.DrawGeometry(null, accentFat, Path("M5,8 L10,5.5 L15,8 L15,13 L10,15.5 L5,13 Z"));
                        // clipper-restore adds an arrow at the top right to the shared box
                        // drawing.
                        if (key == "clipper-restore")
                            dc.DrawGeometry(null, accentFat, Path("M15,3 L19,3 L19,7 M19,3 L14,8"));
                        break;
                    case "attributes":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 13, 12));
                        dc.DrawLine(ink, new MediaPoint(0, 7), new MediaPoint(13, 7));
                        dc.DrawLine(ink, new MediaPoint(4, 7), new MediaPoint(4, 15));
                        dc.DrawGeometry(accentBrush, null, Path("M11,16 L12,12.5 L17,7.5 L19.5,10 L14.5,15 L11,16 Z"));
                        break;
                    case "macro-batch":
                        dc.DrawRectangle(null, ink, new MediaRect(0, 3, 13, 12));
                        dc.DrawLine(ink, new MediaPoint(3, 7), new MediaPoint(6, 10));
                        dc.DrawLine(ink, new MediaPoint(6, 10), new MediaPoint(3, 13));
                        dc.DrawLine(ink, new MediaPoint(8, 13), new MediaPoint(12, 13));
                        dc.DrawGeometry(accentBrush, null, Path("M13,5 L19,10 L13,15 Z"));
                        break;
                    case "settings":
                        Gear(dc, accentBrush, 9, 10, 6);
                        break;
                    case "spec-pipe":
                        // A length of pipe seen towards its open end.
                        dc.DrawRectangle(accentBrush, ink, new MediaRect(2, 6, 15, 8));
                        dc.DrawEllipse(accentBrush, ink, new MediaPoint(17, 10), 2, 4);
                        dc.DrawEllipse(inkBrush, null, new MediaPoint(17, 10), 0.8, 2.4);
                        dc.DrawGeometry(null, ink, Path("M2,6 L2,14"));
                        break;
                    case "spec-elbow":
                        // A 90 degree elbow.
                        dc.DrawGeometry(accentBrush, ink, Path("M1,18 L1,10 A9,9 0 0 1 10,1 L18,1 L18,7 L10,7 A3,3 0 0 0 7,10 L7,18 Z"));
                        dc.DrawGeometry(null, ink, Path("M1,15 L7,15 M15,1 L15,7"));
                        break;
                    case "spec-tee":
                        dc.DrawGeometry(accentBrush, ink, Path("M1,8 L7,8 L7,1 L13,1 L13,8 L19,8 L19,14 L1,14 Z"));
                        dc.DrawGeometry(null, ink, Path("M7,4 L13,4 M4,8 L4,14 M16,8 L16,14"));
                        break;
                    case "spec-cross":
                        dc.DrawGeometry(accentBrush, ink, Path("M1,7 L7,7 L7,1 L13,1 L13,7 L19,7 L19,13 L13,13 L13,19 L7,19 L7,13 L1,13 Z"));
                        dc.DrawGeometry(null, ink, Path("M7,4 L13,4 M7,16 L13,16 M4,7 L4,13 M16,7 L16,13"));
                        break;
                    case "spec-coupling":
                        // A coupling body between two pipe ends.
                        dc.DrawGeometry(null, ink, Path("M0,7 L4,7 M0,13 L4,13 M16,7 L20,7 M16,13 L20,13"));
                        dc.DrawRoundedRectangle(accentBrush, ink, new MediaRect(4, 5, 12, 10), 1, 1);
                        dc.DrawGeometry(null, ink, Path("M7,5 L7,15 M13,5 L13,15"));
                        break;
                    case "spec-union":
                        // A union body between two pipe ends.
                        dc.DrawGeometry(null, ink, Path("M0,7 L5,7 M0,13 L5,13 M15,7 L20,7 M15,13 L20,13"));
                        dc.DrawGeometry(accentBrush, ink, Path("M7,3 L13,3 L17,10 L13,17 L7,17 L3,10 Z"));
                        dc.DrawGeometry(null, ink, Path("M10,3 L10,17 M6,7 L6,13 M14,7 L14,13"));
                        break;
                    case "spec-instrument":
                        // An instrument gauge on the run it belongs to.
                        dc.DrawGeometry(null, ink, Path("M10,15 L10,19 M3,19 L17,19"));
                        dc.DrawEllipse(accentBrush, ink, new MediaPoint(10, 8), 6.5, 6.5);
                        dc.DrawGeometry(null, ink, Path("M10,8 L13.5,4.5 M5.5,8 L6.5,8 M10,3.5 L10,4.5 M14.5,8 L13.5,8"));
                        dc.DrawEllipse(inkBrush, null, new MediaPoint(10, 8), 1.0, 1.0);
                        break;
                    case "spec-clamp":
                        // A clamp in two halves around its run.
                        dc.DrawGeometry(accentBrush, ink, Path("M3,9 A7,7 0 0 1 17,9 L14,9 A4,4 0 0 0 6,9 Z"));
                        dc.DrawGeometry(accentBrush, ink, Path("M3,11 L6,11 A4,4 0 0 0 14,11 L17,11 A7,7 0 0 1 3,11 Z"));
                        dc.DrawGeometry(null, ink, Path("M1,8 L1,12 M0,10 L6,10 M19,8 L19,12 M14,10 L20,10 M10,17 L10,19 M5,19 L15,19"));
                        break;
                    case "spec-nipple":
                        // A short threaded nipple.
                        dc.DrawRectangle(accentBrush, ink, new MediaRect(1, 6, 18, 8));
                        dc.DrawGeometry(null, ink, Path("M3,6 L3,14 M5.5,6 L5.5,14 M14.5,6 L14.5,14 M17,6 L17,14"));
                        break;
                    case "spec-olet":
                        // A weldolet fitting on the top of a run.
                        dc.DrawGeometry(null, ink, Path("M1,15 L19,15 M1,19 L19,19"));
                        dc.DrawGeometry(accentBrush, ink, Path("M5,15 L8,9 L8,2 L12,2 L12,9 L15,15 Z"));
                        dc.DrawGeometry(null, ink, Path("M7,2 L13,2 M8,5 L12,5 M5,15 Q10,12 15,15"));
                        break;
                    case "spec-plug":
                        // A screwed plug with its hex head.
                        dc.DrawRectangle(accentBrush, ink, new MediaRect(1, 7, 11, 6));
                        dc.DrawGeometry(accentBrush, ink, Path("M12,3 L17,3 L19,6 L19,14 L17,17 L12,17 Z"));
                        dc.DrawGeometry(null, ink, Path("M3,7 L3,13 M6,7 L6,13 M9,7 L9,13 M15,3 L15,17"));
                        break;
                    case "spec-cap":
                        // An end cap fitted on the pipe's open end.
                        dc.DrawGeometry(null, ink, Path("M0,7 L6,7 M0,13 L6,13"));
                        dc.DrawGeometry(accentBrush, ink, Path("M6,5 L13,5 A5,5 0 0 1 13,15 L6,15 Z"));
                        dc.DrawGeometry(null, ink, Path("M9,5 L9,15"));
                        break;
                    case "spec-reducer":
                        // A tapered reducer joining a large and a small end.
                        dc.DrawGeometry(accentBrush, ink, Path("M1,3 L6,3 L14,7 L19,7 L19,13 L14,13 L6,17 L1,17 Z"));
                        dc.DrawGeometry(null, ink, Path("M4,3 L4,17 M16,7 L16,13"));
                        break;
                    case "spec-adapter":
                        // A transition fitting between two different pipe diameters.
                        dc.DrawRectangle(accentBrush, ink, new MediaRect(1, 4, 6, 12));
                        dc.DrawRectangle(accentBrush, ink, new MediaRect(13, 7, 6, 6));
                        dc.DrawGeometry(accentBrush, ink, Path("M7,4 L12,4 L15,7 L15,13 L12,16 L7,16 Z"));
                        dc.DrawGeometry(null, ink, Path("M4,4 L4,16 M10,4 L10,16 M17,7 L17,13"));
                        break;
                    case "spec-strainer":
                        // A strainer housing with its basket leg.
                        dc.DrawGeometry(accentBrush, ink, Path("M1,4 L19,4 L19,10 L13,10 L17,15 L13,19 L6,10 L1,10 Z"));
                        dc.DrawGeometry(null, ink, Path("M4,4 L4,10 M16,4 L16,10 M11.5,17 L15.5,13 M9,14 L13,10"));
                        break;
                    case "spec-other":
                        // A generic component body.
                        dc.DrawGeometry(null, ink, Path("M0,10 L4,10 M16,10 L20,10"));
                        dc.DrawGeometry(accentBrush, ink, Path("M4,5 L10,2 L16,5 L16,14 L10,18 L4,14 Z"));
                        dc.DrawGeometry(null, ink, Path("M4,5 L10,8 L16,5 M10,8 L10,18"));
                        break;
                    case "routing-flange":
                    case "spec-flange":
                        dc.DrawGeometry(null, ink, Path("M0,7 L7,7 M0,13 L7,13 M12,7 L19,7 M12,13 L19,13"));
                        dc.DrawRoundedRectangle(null, accentFat, new MediaRect(7, 2, 5, 16), 1, 1);
                        dc.DrawLine(ink, new MediaPoint(9.5, 5), new MediaPoint(9.5, 6));
                        dc.DrawLine(ink, new MediaPoint(9.5, 14), new MediaPoint(9.5, 15));
                        break;
                    case "routing-valve":
                    case "spec-valve":
                        dc.DrawGeometry(null, ink, Path("M0,10 L3,10 M16,10 L19,10 M9.5,10 L9.5,3 M6,3 L13,3"));
                        dc.DrawGeometry(null, accentFat, Path("M3,6 L16,14 L16,6 L3,14 Z"));
                        break;
                    case "routing-plane":
                        dc.DrawGeometry(null, ink, Path("M2,14 L10,18 L18,14 L10,10 Z M10,10 L10,1 M10,10 L2,5"));
                        dc.DrawGeometry(null, accentFat, Path("M10,10 L18,5 L18,14 M10,1 L18,5"));
                        break;
                    case "routing-palette":
                        dc.DrawRoundedRectangle(null, ink, new MediaRect(1, 1, 17, 18), 2, 2);
                        dc.DrawLine(ink, new MediaPoint(1, 5), new MediaPoint(18, 5));
                        // Four accent tiles at x 4 and 11 and y 8 and 14, each 4 by 3 units.
                        foreach (double x in new[] { 4.0, 11.0 })
                            foreach (double y in new[] { 8.0, 14.0 })
                                dc.DrawRoundedRectangle(accentBrush, null, new MediaRect(x, y, 4, 3), 0.5, 0.5);
                        break;
                    case "routing-cancel":
                        dc.DrawEllipse(null, ink, new MediaPoint(9.5, 10), 8, 8);
                        dc.DrawGeometry(null, accentFat, Path("M6,6.5 L13,13.5 M13,6.5 L6,13.5"));
                        break;
                    case "user-guide":
                        dc.DrawGeometry(MediaBrushes.White, ink, Path("M2,2 L11,2 L11,18 L2,18 Z"));
                        dc.DrawGeometry(MediaBrushes.White, ink, Path("M11,2 L16,5 L16,18 L11,18 Z"));
                        dc.DrawLine(ink, new MediaPoint(4, 6), new MediaPoint(9, 6));
                        dc.DrawLine(ink, new MediaPoint(4, 9), new MediaPoint(9, 9));
                        dc.DrawLine(ink, new MediaPoint(4, 12), new MediaPoint(9, 12));
                        dc.DrawLine(ink, new MediaPoint(4, 15), new MediaPoint(7, 15));
                        dc.DrawGeometry(accentBrush, null, Path("M13,5.5 L14.5,5.5 L14.5,7 L13,7 Z"));
                        dc.DrawLine(accent, new MediaPoint(13, 10), new MediaPoint(14.5, 10));
                        dc.DrawLine(accent, new MediaPoint(13, 13), new MediaPoint(14.5, 13));
                        break;
                    case "license":
                        MediaPen keyPen = MakeStrokePen(accentBrush, 2.2);
                        dc.DrawEllipse(null, keyPen, new MediaPoint(4.5, 10), 3.2, 3.2);
                        dc.DrawLine(keyPen, new MediaPoint(7.5, 10), new MediaPoint(17, 10));
                        dc.DrawLine(keyPen, new MediaPoint(13.5, 10), new MediaPoint(13.5, 13));
                        dc.DrawLine(keyPen, new MediaPoint(16, 10), new MediaPoint(16, 12.5));
                        break;
                    default:
                        dc.DrawEllipse(accentBrush, null, new MediaPoint(10, 10), 5, 5);
                        break;
                }
            }

            /// <summary>
            /// Geometry.Parse reads the path mini-language with '.' as decimal separator and ','
            /// between coordinates. Interpolated paths are formatted with the invariant culture
            /// before parsing; otherwise a culture that writes 1,5 for 1.5 would produce extra
            /// coordinates.
            /// </summary>
            private static MediaGeometry Path(FormattableString s) { return MediaGeometry.Parse(FormattableString.Invariant(s)); }
            private static MediaGeometry Path(string s) { return MediaGeometry.Parse(s); }


            /// <summary>
            /// Same settings as IconFactory.MakePen, for glyphs that need a pen with another brush
            /// or width.
            /// </summary>
            private static MediaPen MakeStrokePen(MediaBrush brush, double thickness)
            {
                MediaPen pen = new MediaPen(brush, thickness)
                {
                    StartLineCap = MediaPenLineCap.Round,
                    EndLineCap = MediaPenLineCap.Round,
                    LineJoin = MediaPenLineJoin.Round
                };
                pen.Freeze();
                return pen;
            }

            /// <summary>Document tag glyph; callers layer their own mark on top.</summary>
            private static void Tag(DrawingContext dc, MediaPen ink)
            {
                // The white fill hides whatever lies under the tag body, and the outline uses the
                // ink pen.
                dc.DrawGeometry(MediaBrushes.White, ink, Path("M0,5 L10,5 L15,10 L10,15 L0,15 Z"));
            }

            // Two arcs with arrow heads, one in ink and one in accent.
            private static void CircularArrows(DrawingContext dc, MediaPen ink, MediaPen accent, MediaBrush accentBrush, MediaBrush inkBrush,
                double cx, double cy, double r)
            {
                // Draws two arcs of radius r around (cx, cy), each ending in a filled arrow head;
                // the second head is the first reflected through the centre. Each arc endpoint
                // uses a multiplier pair whose squares sum to about 1, which keeps it on the
                // circle: 0.94² + 0.34² ≈ 1.0.
                dc.DrawGeometry(null, ink, Path(FormattableString.Invariant(
                    $"M{cx - r * 0.94},{cy + r * 0.34} A{r},{r} 0 0 1 {cx + r * 0.57},{cy - r * 0.82}")));
                dc.DrawGeometry(inkBrush, null, Path(FormattableString.Invariant(
                    $"M{cx + r * 0.98},{cy - r * 0.53} L{cx + r * 0.32},{cy - r * 0.68} L{cx + r * 0.67},{cy - r * 1.07} Z")));
                dc.DrawGeometry(null, accent, Path(FormattableString.Invariant(
                    $"M{cx + r * 0.98},{cy - r * 0.17} A{r},{r} 0 0 1 {cx - r * 0.64},{cy + r * 0.77}")));
                dc.DrawGeometry(accentBrush, null, Path(FormattableString.Invariant(
                    $"M{cx - r * 0.98},{cy + r * 0.53} L{cx - r * 0.32},{cy + r * 0.68} L{cx - r * 0.67},{cy + r * 1.07} Z")));
            }

            /// <summary>
            /// Builds a filled gear as a closed 16-point star, with even vertices on radius r and
            /// odd ones on 0.62 r, 22.5 degrees apart, giving eight teeth. A white disc of radius
            /// 0.32 r covers the middle. Example: settings passes r 6, giving an inner radius of
            /// 3.72 and a hole of 1.92.
            /// </summary>
            private static void Gear(DrawingContext dc, MediaBrush fill, double cx, double cy, double r)
            {
                double outer = r, inner = r * 0.62;
                StreamGeometry g = new StreamGeometry();
                using (StreamGeometryContext sgc = g.Open())
                {
                    // sin 0 = 0 and cos 0 = 1, so the first vertex is (cx, cy - r); y grows
                    // downward, so that point is the top.
                    sgc.BeginFigure(new MediaPoint(cx + outer * Math.Sin(0), cy - outer * Math.Cos(0)), true, true);
                    for (int i = 1; i < 16; i++)
                    {
                        double a = i * Math.PI / 8;
                        // Example: i = 1 gives 22.5 degrees at the inner radius, and i = 2 gives
                        // 45 degrees at the outer radius.
                        double rr = i % 2 == 0 ? outer : inner;
                        sgc.LineTo(new MediaPoint(cx + rr * Math.Sin(a), cy - rr * Math.Cos(a)), false, false);
                    }
                }
                g.Freeze();
                dc.DrawGeometry(fill, null, g);
                // The hole is drawn after the star, so it covers the star's centre.
                dc.DrawEllipse(MediaBrushes.White, null, new MediaPoint(cx, cy), r * 0.32, r * 0.32);
            }

            // A database cylinder: body, top ellipse and bottom arc.
            private static void Cylinder(DrawingContext dc, MediaBrush fill, MediaPen ink,
                double x, double y, double w, double h)
            {
                // The ellipse half-height is the smaller of 18% of the height and 55% of the half
                // width. Example: bridge-setup passes w 13 and h 14, so halfWidth is 6.5 and ry is
                // min(2.52, 3.575) = 2.52. The body rectangle then spans h - 2·ry = 8.96 units.
                double halfWidth = w / 2, ry = Math.Min(h * 0.18, halfWidth * 0.55);
                dc.DrawRectangle(fill, null, new MediaRect(x, y + ry, w, h - 2 * ry));
                dc.DrawEllipse(fill, ink, new MediaPoint(x + halfWidth, y + ry), halfWidth, ry);
                dc.DrawLine(ink, new MediaPoint(x, y + ry), new MediaPoint(x, y + h - ry));
                dc.DrawLine(ink, new MediaPoint(x + w, y + ry), new MediaPoint(x + w, y + h - ry));
                // The bottom arc runs from the left edge to the right edge with sweep flag 0. In
                // y-down coordinates that bends it through the lower half of the ellipse.
                dc.DrawGeometry(null, ink,
                    Path(FormattableString.Invariant($"M{x},{y + h - ry} A{halfWidth},{ry} 0 0 0 {x + w},{y + h - ry}")));
            }
        }
    }
}
