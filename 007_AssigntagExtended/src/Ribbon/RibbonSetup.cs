using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using Plant3DUtilities.Ribbon;

namespace AssigntagExtended.Ribbon;

/// <summary>
/// Adds the Assign Tag Extended panel to the shared toolkit ribbon tab,
/// creating that tab when it does not exist yet.
/// </summary>
public static class RibbonSetup
{
 /// <summary>
 /// The shared tab id; the lookup by this id lets separate add-ins place panels on one tab instead
 /// of each creating its own.
 /// </summary>
 private const string TabId    = "GarmeVia_Tab";
 private const string PanelId  = "AssigntagExtended_Panel";
 

 public static void AddPanel()
 {
 // Defer until AutoCAD is idle so the ribbon has been built.
 // Idle is one-shot, so detach inside the handler.
 Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
 }

 private static void OnIdle(object? sender, System.EventArgs e)
 {
 Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;

 var ribbon    = ComponentManager.Ribbon;
 if (ribbon == null) return;

 // Skip if we already added the panel (ribbon may rebuild itself,
 // but defend against double-add in case Idle fires more than once).
 foreach (RibbonTab existing in ribbon.Tabs)
 {
 foreach (RibbonPanel existingPanel in existing.Panels)
 {
 // Panels are matched by source id across every tab, so a panel already placed on any tab stops a
 // second add.
 if (existingPanel.Source?.Id == PanelId) return;
 }
 }

 var panel = BuildPanel();
 GetOrCreateToolkitTab(ribbon).Panels.Add(panel);
 }

 /// <summary>
 /// Returns the existing tab when present so panels from other add-ins on it are kept.
 /// </summary>
 private static RibbonTab GetOrCreateToolkitTab(RibbonControl ribbon)
 {
 var tab = ribbon.FindTab(TabId);
 if (tab != null)
 {
 return tab;
 }

 tab = new RibbonTab
 {
 Title = "GarmeVia",
 Id = TabId
 };

 ribbon.Tabs.Add(tab);
 return tab;
 }

 private static RibbonPanel BuildPanel()
 {
 var source = new RibbonPanelSource { Title = "Tags", Id = PanelId };

 source.Items.Add(CreateButton(
 text: "Assign Tag",
 tooltip: "Create or edit the tag for the selected Plant object.\n\nUse this when you need the project tag fields and extra properties in one window.",
 command: "ATX_ASSIGN",
 id: "Assign"));
 source.Items.Add(CreateButton(
 text: "Assign Next",
 tooltip: "Select one or more objects and write the lowest available tag number automatically.\n\nWindow selections are processed from left to right.",
 command: "ATX_ASSIGNNEXT",
 id: "AssignNext"));
 source.Items.Add(CreateButton(
 text: "Clear Number",
 tooltip: "Select one or more objects and empty the tag Number field.\n\nUse Assign Next afterward to assign a new available number.",
 command: "ATX_CLEARNUMBER",
 id: "ClearNumber"));
 source.Items.Add(CreateButton(
 text: "Check Drawing",
 tooltip: "Scan the current P&ID or 3D piping drawing for tag problems.\n\nUse this to find question marks, duplicate tags, missing tags, and classes or source families that need review.",
 command: "ATX_TAGAUDIT",
 id: "Audit"));
 source.Items.Add(CreateButton(
 text: "Check Project",
 tooltip: "Scan the active P&ID or 3D piping project part and show which drawings have tag problems.\n\nUse this before issuing or syncing the project.",
 command: "ATX_PROJECTAUDIT",
 id: "ProjectAudit"));
 // Everything after this break goes on a second row of the panel.
 source.Items.Add(new RibbonRowBreak());
 source.Items.Add(CreateButton(
 text: "Additional Properties Settings",
 tooltip: "Choose which extra fields appear in the Assign Tag window.\n\nUse this to keep the tag form focused on the fields your team fills in.",
 command: "ATX_CONFIG",
 id: "Config"));
 source.Items.Add(CreateButton(
 text: "Takeover",
 tooltip: "Toggle native Assign Tag takeover.\n\nWhen enabled, P&ID ASSIGNTAG and 3D PLANTTAG open Assign Tag Extended for this project. Toggle again to restore the native command.",
 command: "ATX_TAKEOVER",
 id: "Takeover"));

 // The panel wraps the source; all buttons and the row break live on the source, not the panel.
 return new RibbonPanel { Source = source };
 }

 /// <summary>
 /// Creates a vertical button with its text shown and a hover
 /// tooltip explaining what it does.
 /// </summary>
 private static RibbonButton CreateButton(
 string text,
 string tooltip,
 string command,
 string id)
 {
 return new RibbonButton
 {
 Text = text,
 ToolTip = tooltip,
 Id = "AssigntagExtended_" + id,
 CommandHandler = new RelayCommand("_" + command + " "),
 ShowText = true,
 Size = RibbonItemSize.Standard,
 Orientation = Orientation.Vertical
 };
 }
}
