using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

#pragma warning disable CA1416

namespace GarmeVia;

/// <summary>
/// Registers every AutoCAD command of the add-in. Each handler prepares the module it needs, or
/// checks the license, and then hands off to that module's command class. Stacked CommandMethod
/// attributes register alias names for the same handler, so renaming one name leaves the others
/// working.
/// </summary>
public static class ToolkitCommands
{
    [CommandMethod("GARMEVIA_CABLETRAY_ROUTE", CommandFlags.Modal)]
    public static void CableTrayDraw()
    {
        // Every cable tray command runs only when the cable tray module initializes. A false
        // result ends the command without doing anything.
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Route();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_EDIT", CommandFlags.UsePickSet)]
    public static void CableTrayEdit()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit(null);
    }

    [CommandMethod("GARMEVIA_CABLETRAY_QUICKMENU", CommandFlags.Modal)]
    public static void CableTrayQuickMenu()
    {
        if (ToolkitModules.TryInitializeCableTray())
            GarmeVia.Ribbon.RibbonSetup.ShowCableTrayRibbon();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_CONFIGURE", CommandFlags.Modal)]
    public static void CableTrayConfigure()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.ConfigureSpec();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_SIZE", CommandFlags.UsePickSet)]
    public static void CableTraySize()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Size");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_LENGTH", CommandFlags.UsePickSet)]
    public static void CableTrayLength()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Length");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_MOVE", CommandFlags.UsePickSet)]
    public static void CableTrayMove()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Move");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_CORNER", CommandFlags.UsePickSet)]
    public static void CableTrayCorner()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Corner");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_CONTINUE", CommandFlags.UsePickSet)]
    public static void CableTrayContinue()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Continue");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_BEND", CommandFlags.UsePickSet)]
    public static void CableTrayBend()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Bend");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_TEE", CommandFlags.UsePickSet)]
    public static void CableTrayTee()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Tee");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_BRANCH", CommandFlags.UsePickSet)]
    public static void CableTrayBranch()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Branch");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_BRANCH_EDIT", CommandFlags.UsePickSet)]
    public static void CableTrayBranchEdit()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("EditBranch");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_BRANCH_DELETE", CommandFlags.UsePickSet)]
    public static void CableTrayBranchDelete()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("DeleteBranch");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_PROFILE", CommandFlags.UsePickSet)]
    public static void CableTrayProfile()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Profile");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_JOINTS", CommandFlags.UsePickSet)]
    public static void CableTrayJoints()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Joints");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_GRAPHICS", CommandFlags.UsePickSet)]
    public static void CableTrayGraphics()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Graphics");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_CROSS", CommandFlags.UsePickSet)]
    public static void CableTrayCross()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Cross");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_LIBRARY", CommandFlags.Modal)]
    public static void CableTrayLibrary()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.ManageLibrary();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_REDUCER", CommandFlags.UsePickSet)]
    public static void CableTrayReducer()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Reducer");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_REDRAW", CommandFlags.UsePickSet)]
    public static void CableTrayRedraw()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.DirectTrayCommands.Edit("Redraw");
    }

    [CommandMethod("GARMEVIA_CABLETRAY_SUPPORT", CommandFlags.Modal)]
    public static void CableTraySupport()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.SupportCommands.Place();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_SUPPORT_EDIT", CommandFlags.UsePickSet)]
    public static void CableTraySupportEdit()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.SupportCommands.Edit();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_SUPPORT_DELETE", CommandFlags.UsePickSet)]
    public static void CableTraySupportDelete()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.SupportCommands.Delete();
    }

    [CommandMethod("GARMEVIA_CABLETRAY_BOM", CommandFlags.UsePickSet)]
    public static void CableTrayBillOfMaterial()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.TrayBomCommands.Show();
    }

    /// <summary>
    /// An internal command. NoHistory keeps it out of the repeat-last-command history.
    /// </summary>
    [CommandMethod("GARMEVIA_CABLETRAY_SYNC_INTERNAL", CommandFlags.NoHistory)]
    public static void CableTraySyncSavedDisplayInternal()
    {
        if (ToolkitModules.TryInitializeCableTray())
            Plant3DCableBasket.Commands.PersistentTrayCommands.SyncInternal();
    }

    [CommandMethod("RKLICENSE_STATUS", CommandFlags.Modal)]
    public static void LicenseStatus() => ToolkitLicense.WriteStatus(null);

    [CommandMethod("RKLICENSE_REFRESH", CommandFlags.Modal)]
    public static void LicenseRefresh()
    {
        // The online status is written first so the ribbon refresh that follows reads the updated
        // license state.
        ToolkitLicense.WriteOnlineStatus();
        GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }

    [CommandMethod("RKLICENSE_MACHINEID", CommandFlags.Modal)]
    public static void LicenseMachineId() => ToolkitLicense.WriteMachineId();

    /// <summary>
    /// Activation and trial share one handler, and the dialog itself covers both paths.
    /// </summary>
    [CommandMethod("RKLICENSE_ACTIVATE", CommandFlags.Modal)]
    [CommandMethod("RKLICENSE_TRIAL", CommandFlags.Modal)]
    public static void ActivateLicense()
    {
        // The dialog is seeded with the result of validating the current license, and the ribbon
        // is refreshed only when the dialog closes with a true result. Cancel or close leaves the
        // state unchanged.
        var dialog = new Plant3DUtilities.UI.ActivateLicenseDialog(ToolkitLicense.ValidateCurrent());
        Application.ShowModalWindow(dialog);
        if (dialog.DialogResult == true) GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }

    [CommandMethod("RKLICENSE_BUY", CommandFlags.Modal)]
    public static void BuyLicense() => ToolkitLicense.OpenBuyPage();

    [CommandMethod("RKLICENSE_DEACTIVATE", CommandFlags.Modal)]
    public static void DeactivateLicense()
    {
        // There may be no active document, so every editor call below goes through the
        // null-conditional operator.
        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        var confirm = new PromptKeywordOptions(
            "\nDeactivate this machine? This allows the license to be activated elsewhere. [Yes/No]: ");
        confirm.Keywords.Add("Yes");
        confirm.Keywords.Add("No");
        // Enter alone picks this default, and AllowNone lets an empty reply through, so pressing
        // Enter declines rather than deactivating.
        confirm.Keywords.Default = "No";
        confirm.AllowNone = true;
        var answer = ed?.GetKeywords(confirm);
        // Escape, an empty reply and "No" all count as cancel. A null editor also gives a null
        // answer and cancels, so deactivation only runs on an explicit "Yes".
        if (answer?.Status != PromptStatus.OK || answer.StringResult != "Yes")
        {
            ed?.WriteMessage("\nDeactivation cancelled.\n");
            return;
        }
        // This message is written before the call because Deactivate blocks until it returns.
        ed?.WriteMessage("\nDeactivating — please wait...");
        var (ok, message) = ToolkitLicense.Deactivate();
        ed?.WriteMessage("\n" + message + "\n");
        // The ribbon is refreshed only on success, so a failed deactivation keeps the current
        // license state on display.
        if (ok) GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }

    // --- Assign Tag -----------------------------------------------------------------------
    [CommandMethod("ATX_ASSIGN", CommandFlags.UsePickSet)]
    public static void AssignTagExtended()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.AssignTagExtended();
    }

    [CommandMethod("ATX_ASSIGNNEXT", CommandFlags.UsePickSet)]
    [CommandMethod("ATX_AUTONUMBER", CommandFlags.UsePickSet)]
    public static void AssignNextTagNumber()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.AssignNextNumberLoop();
    }

    [CommandMethod("ATX_RENUMBER", CommandFlags.UsePickSet)]
    public static void RenumberTags()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.RenumberLoop();
    }

    [CommandMethod("ATX_CLEARNUMBER", CommandFlags.UsePickSet)]
    [CommandMethod("ATX_CLEARNUM", CommandFlags.UsePickSet)]
    public static void ClearTagNumber()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.ClearNumberLoop();
    }

    [CommandMethod("ATX_CONFIG", CommandFlags.Modal)]
    public static void ConfigureAssignTagFields()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.ConfigureExtraProperties();
    }

    [CommandMethod("ATX_TAGAUDIT", CommandFlags.Session)]
    public static void ShowTagAudit()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.ShowTagAudit();
    }

    [CommandMethod("ATX_PROJECTAUDIT", CommandFlags.Session)]
    public static void ShowProjectTagAudit()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.ShowProjectTagAudit();
    }

    [CommandMethod("ATX_TAKEOVER", CommandFlags.Modal)]
    public static void ToggleAssignTagTakeover()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.ToggleTakeover();
    }

    [CommandMethod("ATX_DIAG_REDIRECT", CommandFlags.UsePickSet)]
    public static void DiagnoseAssignTagRedirect()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.DiagnoseRedirect();
    }

    [CommandMethod("ATX_DIAG", CommandFlags.UsePickSet)]
    public static void DiagnoseAssignTag()
    {
        ToolkitModules.Initialize();
        AssigntagExtended.Commands.DiagnoseTagRegistry();
    }

    // --- QuickEdit -----------------------------------------------------------------------------
    [CommandMethod("QEDIT", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public static void QuickEdit()
    {
        ToolkitModules.Initialize();
        Plant3DQuickEdit.QuickEditCommand.QuickEdit();
    }

    [CommandMethod("QEDITPROPS", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public static void QuickEditProperties()
    {
        ToolkitModules.Initialize();
        Plant3DQuickEdit.QuickEditCommand.QuickEditProperties();
    }

    [CommandMethod("QEDITDIAG", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public static void QuickEditDiagnostics()
    {
        ToolkitModules.Initialize();
        Plant3DQuickEdit.QuickEditCommand.QuickEditDiag();
    }

    [CommandMethod("QEDITSET", CommandFlags.UsePickSet)]
    public static void QuickEditSet()
    {
        ToolkitModules.Initialize();
        Plant3DQuickEdit.QuickEditCommand.QuickEditSet();
    }

    [CommandMethod("QEDITNUMBER", CommandFlags.UsePickSet)]
    [CommandMethod("QEDITNUM", CommandFlags.UsePickSet)]
    public static void QuickEditNumber()
    {
        ToolkitModules.Initialize();
        Plant3DQuickEdit.QuickEditCommand.QuickEditNumber();
    }

    [CommandMethod("QEDITOPCNUMBER", CommandFlags.UsePickSet)]
    [CommandMethod("QEDITOPCNUM", CommandFlags.UsePickSet)]
    public static void QuickEditOpcNumber()
    {
        ToolkitModules.Initialize();
        Plant3DQuickEdit.QuickEditCommand.QuickEditOpcNumber();
    }

    // --- PID Connector Manager -----------------------------------------------------------------
    [CommandMethod("PIDMANAGER", CommandFlags.Session)]
    public static void ShowPidConnectorManager()
    {
        ToolkitModules.Initialize();
        PIDConnectorHelper.Commands.ShowManager();
    }

    [CommandMethod("PIDMANAGER_DUMP")]
    public static void DumpPidConnectorSchema()
    {
        ToolkitModules.Initialize();
        PIDConnectorHelper.Commands.DumpSchema();
    }

    [CommandMethod("RKPIPALLETTEBUILDER", CommandFlags.Session)]
    [CommandMethod("RKP3DPIDPALETTE", CommandFlags.Session)]
    public static void ShowPidPaletteBuilder()
    {
        ToolkitModules.Initialize();
        Plant3DPidPaletteBuilder.Commands.ShowBuilder();
    }

    [CommandMethod("RKPIDPALETTEFROMSELECTION")]
    public static void CreatePidPaletteFromSelection()
    {
        ToolkitModules.Initialize();
        Plant3DPidPaletteBuilder.Commands.FromSelection();
    }

    [CommandMethod("P3DWEBGLEXPORT", CommandFlags.UsePickSet)]
    public static void ExportWebGl()
    {
        // The WebGL export checks the license and does not call any module initialization first.
        if (!ToolkitLicense.EnsureLicensed()) return;
        Plant3DInteractiveExport.ThreeD.ThreeDExportCommands.ExportWebGl();
    }

    [CommandMethod("P3DPIDPDFEXPORT", CommandFlags.Session)]
    [CommandMethod("GARMEVIA_LINKEDPIDPUBLISH", CommandFlags.Session)]
    [CommandMethod("GARMEVIA_PUBLISH", CommandFlags.Session)]
    [CommandMethod("P3DINTERACTIVEEXPORT_DRAFT", CommandFlags.Session)]
    public static void ExportPidPdf()
    {
        ToolkitModules.Initialize();
        Plant3DInteractiveExport.Commands.ExportWithPublish();
    }

    [CommandMethod("P3DINTERACTIVEEXPORT_PREFLIGHT")]
    public static void PreflightInteractiveExport()
    {
        ToolkitModules.Initialize();
        Plant3DInteractiveExport.Commands.ExportProjectPreflight();
    }

    [CommandMethod("P3DINTERACTIVEEXPORT_PLOT")]
    public static void PlotInteractiveExportPrototype()
    {
        ToolkitModules.Initialize();
        Plant3DInteractiveExport.Commands.PlotActiveLayout();
    }

    [CommandMethod("PIDPDFHOTSPOTS_DUMP")]
    public static void DumpInteractiveExportHotspots()
    {
        ToolkitModules.Initialize();
        PIDConnectorHelper.Commands.DumpPdfHotspotCandidates();
    }

    // --- Data Bridge ---------------------------------------------------------------------------
    [CommandMethod("P3DBRIDGE_SYNC")]
    public static void SyncDataBridge()
    {
        ToolkitModules.Initialize();
        Plant3DDataBridge.Commands.SyncCommand();
    }

    [CommandMethod("P3DBRIDGE_SYNCOPEN", CommandFlags.Session)]
    public static void SyncOpenDataBridgeDrawings()
    {
        ToolkitModules.Initialize();
        Plant3DDataBridge.Commands.SyncOpenDrawingsCommand();
    }

    [CommandMethod("P3DBRIDGE_CONFIG")]
    public static void ConfigureDataBridge()
    {
        ToolkitModules.Initialize();
        Plant3DDataBridge.Commands.ConfigCommand();
        // The ribbon is refreshed after configuration so it reflects the new data bridge settings.
        GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }

    // --- Data Manager --------------------------------------------------------------------------
    [CommandMethod("P3DDATAMANAGER", CommandFlags.Session)]
    [CommandMethod("P3DDM", CommandFlags.Session)]
    public static void ShowDataManager()
    {
        // The Data Manager windows use their own initializer, while the OPC overview and the find
        // commands in the same module use the general Initialize.
        ToolkitModules.InitializeDataManager();
        Plant3DDataManager.Commands.ShowDataManager();
    }

    [CommandMethod("P3DPIPELINEGROUPS", CommandFlags.Session)]
    [CommandMethod("P3DLINEGROUPS", CommandFlags.Session)]
    public static void ShowPipingPipelineGroups()
    {
        ToolkitModules.InitializeDataManager();
        Plant3DDataManager.Commands.ShowPipingPipelineGroups();
    }

    [CommandMethod("P3DOPCOVERVIEW", CommandFlags.Session)]
    [CommandMethod("P3DOPC", CommandFlags.Session)]
    public static void ShowOpcOverview()
    {
        ToolkitModules.Initialize();
        Plant3DDataManager.Commands.ShowOpcOverview();
    }

    [CommandMethod("P3DCROSSNAV_FIND", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void FindOppositeTaggedComponent()
    {
        ToolkitModules.Initialize();
        Plant3DDataManager.Commands.FindOppositeTaggedComponent();
    }

    [CommandMethod("P3DINTERACTIVEHTML_FIND", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void FindInInteractiveHtml()
    {
        ToolkitModules.Initialize();
        Plant3DDataManager.Commands.FindInInteractiveHtml();
    }

    [CommandMethod("P3DINTERACTIVEHTML_CONFIG", CommandFlags.Session)]
    public static void ConfigureInteractiveHtml()
    {
        ToolkitModules.Initialize();
        Plant3DDataManager.Commands.ConfigureInteractiveHtml();
    }

    [CommandMethod("P3DEXTERNALLINK_OPEN", CommandFlags.Session | CommandFlags.UsePickSet)]
    public static void OpenExternalLink()
    {
        ToolkitModules.Initialize();
        Plant3DDataManager.Commands.OpenExternalLink();
    }

    // --- Spec Search ---------------------------------------------------------------------------
    [CommandMethod("P3DSPECBROWSER", CommandFlags.Session)]
    [CommandMethod("P3DSPECSEARCH", CommandFlags.Session)]
    [CommandMethod("P3DSPEC", CommandFlags.Session)]
    public static void ShowSpecSearch()
    {
        ToolkitModules.InitializeSpecSearch();
        Plant3DSpecSearch.Commands.ShowSpecSearch();
    }

    [CommandMethod("GARMEVIA_SPECPREVIEW", CommandFlags.Session)]
    [CommandMethod("P3DSPECPREVIEW", CommandFlags.Session)]
    public static void ShowSpecEditorPreview()
    {
        // The license check comes before the host check, so an unlicensed user on another release
        // sees the license prompt rather than the version message.
        if (!ToolkitLicense.EnsureLicensed()) return;
        // The host version is checked before the preview is shown, so it never opens on an
        // unsupported release.
        if (!IsSpecEditorPreviewSupportedHost())
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nSpec Editor Preview (Beta) is available only in AutoCAD Plant 3D 2026.");
            return;
        }
        Plant3DSpecEditorPreview.Plugin.Show();
    }

    /// <summary>
    /// True only for host year 2026. Any other year, earlier or later, is reported as unsupported.
    /// </summary>
    internal static bool IsSpecEditorPreviewSupportedHost()
        => Plant3DToolkit.Licensing.Plant3DHostVersion.GetCurrentYear() == 2026;

    /// <summary>
    /// Transparent lets the quick access bar open while another command is active.
    /// </summary>
    [CommandMethod("P3DSPECBAR", CommandFlags.Session | CommandFlags.Transparent)]
    [CommandMethod("P3DQUICKACCESS", CommandFlags.Session | CommandFlags.Transparent)]
    [CommandMethod("P3DQUICKBAR", CommandFlags.Session | CommandFlags.Transparent)]
    public static void ShowSpecQuickAccess()
    {
        ToolkitModules.InitializeSpecSearch();
        Plant3DSpecSearch.Commands.ShowQuickAccess();
    }

    /// <summary>
    /// Unlike the other spec search commands, this internal insert calls no initialization. It
    /// relies on the module already being set up by whichever command queued the insert.
    /// </summary>
    [CommandMethod("P3DQUICKACCESS_INSERT_INTERNAL", CommandFlags.NoHistory | CommandFlags.Interruptible)]
    public static void RunQueuedQuickAccessInsert()
        => Plant3DSpecSearch.Commands.RunQueuedQuickAccessInsert();

    /// <summary>
    /// An internal command that runs an insert queued by the spec search tools. It initializes the
    /// module first, in case it runs without a prior spec search command.
    /// </summary>
    [CommandMethod("P3DSPEC_INSERT_INTERNAL")]
    public static void RunQueuedSpecInsert()
    {
        ToolkitModules.InitializeSpecSearch();
        Plant3DSpecSearch.Commands.RunQueuedInsert();
    }

    // --- Data Validator ------------------------------------------------------------------------
    [CommandMethod("P3DVALIDATOR", CommandFlags.Session)]
    [CommandMethod("P3DVAL", CommandFlags.Session)]
    public static void ShowDataValidator()
    {
        ToolkitModules.InitializeDataValidator();
        Plant3DDataValidator.Commands.ShowDataValidator();
    }

    // --- Project Standards ---------------------------------------------------------------------
    [CommandMethod("P3DSETUPCOMPARE", CommandFlags.Session)]
    [CommandMethod("RKPROJECTSTANDARDS", CommandFlags.Session)]
    public static void ShowProjectStandards()
    {
        ToolkitModules.InitializeProjectStandards();
        Plant3DProjectSetup.Commands.ShowProjectStandards();
    }

    // --- Color Rules ---------------------------------------------------------------------------
    [CommandMethod("RKCOLORRULES_SETTINGS")]
    public static void ShowColorRulesSettings()
    {
        ToolkitModules.InitializeColorRules();
        Plant3DColorRules.Commands.ShowSettings();
    }

    [CommandMethod("RKCOLORRULES_OFF")]
    public static void ColorRulesOff()
    {
        ToolkitModules.InitializeColorRules();
        Plant3DColorRules.Commands.Off();
    }

    [CommandMethod("RKCOLORRULES_APPLY")]
    public static void ApplyColorRules()
    {
        ToolkitModules.InitializeColorRules();
        Plant3DColorRules.Commands.Apply();
    }

    [CommandMethod("RKCOLORRULES_LEGEND")]
    public static void ShowColorRulesLegend()
    {
        ToolkitModules.InitializeColorRules();
        Plant3DColorRules.Commands.ShowLegend();
    }

    // --- Interactive Clipper -------------------------------------------------------------------
    [CommandMethod("RKCLIPPER", CommandFlags.Session)]
    public static void ShowClipper()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.Show();
    }

    [CommandMethod("RKCLIPPER_SELECTION", CommandFlags.UsePickSet)]
    [CommandMethod("RKCLIPPERSELECT", CommandFlags.UsePickSet)]
    public static void ClipperFromSelection()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.FromSelection();
    }

    [CommandMethod("RKCLIPPER_DRAW")]
    [CommandMethod("RKCLIPPERDRAW")]
    public static void DrawClipperBox()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.DrawBox();
    }

    [CommandMethod("RKCLIPPER_VIEWS", CommandFlags.Session)]
    [CommandMethod("RKCLIPPERVIEWS", CommandFlags.Session)]
    public static void ShowClipperQuickViews()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.ShowQuickViews();
    }

    /// <summary>
    /// A shortcut entry point. NoHistory keeps it out of the repeat-last-command history.
    /// </summary>
    [CommandMethod("RKCLIPPER_EDIT_SHORTCUT", CommandFlags.NoHistory)]
    public static void ClipperDragFaceShortcut()
    {
        // Only start an edit when a drawing window has the focus.
        if (Plant3DClipper.Commands.DrawingHasFocus())
            EditClipperBox();
    }

    [CommandMethod("RKCLIPPER_EDIT")]
    [CommandMethod("RKCLIPPEREDIT")]
    public static void EditClipperBox()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.EditBox();
    }

    [CommandMethod("RKCLIPPER_APPLY")]
    [CommandMethod("RKCLIPPERAPPLY")]
    public static void ApplyClipper()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.Apply();
    }

    [CommandMethod("RKCLIPPER_RESTORE")]
    [CommandMethod("RKCLIPPERRESTORE")]
    public static void RestoreClipperModel()
    {
        // Restore skips clipper initialization, unlike the other clipper commands.
        Plant3DClipper.Commands.Restore();
    }

    [CommandMethod("RKCLIPPER_ZOOM")]
    [CommandMethod("RKCLIPPERZOOM")]
    public static void ZoomClipperBox()
    {
        ToolkitModules.InitializeClipper();
        Plant3DClipper.Commands.Zoom();
    }

    // --- Custom / Script Builder ------------------------------------------------------------
    [CommandMethod("GARMEVIA_COMPONENT_IMPORT_INTERNAL", CommandFlags.NoHistory)]
    public static void ImportBrowserComponent()
    {
        ToolkitModules.InitializeScriptStudio();
        Plant3DScriptStudio.Commands.ImportBrowserComponent();
    }

    [CommandMethod("P3DSCRIPTSTUDIO_TEST_INTERNAL", CommandFlags.NoHistory)]
    public static void RunQueuedScriptStudioTest()
    {
        ToolkitModules.InitializeScriptStudio();
        Plant3DScriptStudio.Commands.RunQueuedTest();
    }

    [CommandMethod("P3DSCRIPTSTUDIO_VERIFY_INTERNAL", CommandFlags.NoHistory)]
    public static void RunQueuedScriptStudioVerify()
    {
        ToolkitModules.InitializeScriptStudio();
        Plant3DScriptStudio.Commands.RunQueuedVerify();
    }

    // --- Weld Manager ---
    [CommandMethod("WELDMANAGER_LOCK", CommandFlags.Modal)]
    [CommandMethod("WM_LOCKWELDNUMBERS", CommandFlags.Modal)]
    public static void LockWeldNumbers()
    {
        ToolkitModules.Initialize();
        WeldManager.Commands.LockWeldNumbers();
    }

    [CommandMethod("WELDMANAGER_LOCKFROMPOINT", CommandFlags.Modal)]
    [CommandMethod("WM_LOCKWELDNUMBERSFROMPOINT", CommandFlags.Modal)]
    public static void LockWeldNumbersFromPoint()
    {
        ToolkitModules.Initialize();
        WeldManager.Commands.LockWeldNumbersFromPoint();
    }

    [CommandMethod("WELDMANAGER_LOCKALL", CommandFlags.Modal)]
    [CommandMethod("WM_LOCKALLWELDNUMBERS", CommandFlags.Modal)]
    public static void LockAllWeldNumbers()
    {
        ToolkitModules.Initialize();
        WeldManager.Commands.LockAllWeldNumbers();
    }

    [CommandMethod("WELDMANAGER_CLEAR", CommandFlags.Modal)]
    [CommandMethod("WM_CLEARWELDNUMBERS", CommandFlags.Modal)]
    public static void ClearWeldNumbers()
    {
        ToolkitModules.Initialize();
        WeldManager.Commands.ClearWeldNumbers();
    }

    [CommandMethod("WELDMANAGER_DIAG", CommandFlags.Modal)]
    [CommandMethod("WM_WELDDIAG", CommandFlags.Modal)]
    public static void DiagnoseWeldNumbers()
    {
        ToolkitModules.Initialize();
        WeldManager.Commands.DiagnoseWeldNumbers();
    }

    [CommandMethod("RKQUICKISO", CommandFlags.Modal)]
    [CommandMethod("P3DQUICKISOGROUP", CommandFlags.Modal)]
    public static void QuickIsoFromPipelineGroup()
    {
        ToolkitModules.Initialize();
        Plant3DQuickIso.Commands.QuickIsoFromPipelineGroup();
    }

    // Model images.
    [CommandMethod("RKSAVEMODELIMAGE", CommandFlags.UsePickSet | CommandFlags.Redraw)]
    public static void SaveModelImage()
    {
        if (!ToolkitLicense.EnsureLicensed()) return;
        // A clipped image is saved only when a clipping exists and the clipper is active. Either
        // one being false saves the unclipped model.
        Plant3DQuickIso.ModelImages.ModelImageCommands.Save((Plant3DClipper.Core.ClipperService.HasActiveClipping && Plant3DClipper.Core.ClipperService.IsActive));
    }

    [CommandMethod("RKINSERTMODELIMAGE", CommandFlags.Modal)]
    public static void InsertModelImage()
    {
        if (!ToolkitLicense.EnsureLicensed()) return;
        Plant3DQuickIso.ModelImages.ModelImageInsertion.Insert();
    }

    // Create Drawings.
    [CommandMethod("RKCREATE_DRAWING", CommandFlags.Session)]
    public static void CreateDrawing()
    {
        ToolkitModules.Initialize();
        Plant3DDrawingRegister.Commands.ShowCreateDialog(Plant3DDrawingRegister.Core.DrawingKind.PnId);
    }

    [CommandMethod("RKCREATE_ORTHO_DRAWING", CommandFlags.Session)]
    public static void CreateOrthoDrawing()
    {
        ToolkitModules.Initialize();
        Plant3DDrawingRegister.Commands.CreateOrthoDrawing();
    }

    [CommandMethod("RKCREATE_3D_DRAWING", CommandFlags.Session)]
    public static void CreatePlant3DDrawing()
    {
        ToolkitModules.Initialize();
        Plant3DDrawingRegister.Commands.CreatePlant3DDrawing();
    }

    [CommandMethod("RKDRAWING_CONFIG")]
    public static void ConfigureDrawingNames()
    {
        ToolkitModules.Initialize();
        Plant3DDrawingRegister.Commands.ShowSettings();
        // The ribbon is refreshed after the settings dialog so changed drawing-name settings show
        // up at once.
        GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }

    // --- Revision Manager -----------------------------------------------------------------------
    [CommandMethod("RKREVISION")]
    public static void ShowRevisionManager()
    {
        ToolkitModules.Initialize();
        Plant3DRevisionManager.Commands.ShowManager();
    }

    [CommandMethod("RKREVADD")]
    public static void AddRevisionNote()
    {
        // The license is checked before module initialization, so an unlicensed run skips setup
        // entirely.
        if (!ToolkitLicense.EnsureLicensed()) return;
        ToolkitModules.Initialize();
        Plant3DRevisionManager.Commands.AddRevisionNote();
    }

    [CommandMethod("RKREVCONFIG")]
    public static void ConfigureRevisionManager()
    {
        ToolkitModules.Initialize();
        Plant3DRevisionManager.Commands.Configure();
    }

    [CommandMethod("RKREVADMINCONFIG")]
    public static void ConfigureRevisionManagerForAdminDeployment()
    {
        ToolkitModules.Initialize();
        Plant3DRevisionManager.Commands.ConfigureAdmin();
    }

    [CommandMethod("RKREVSYNC")]
    public static void SyncRevisions()
    {
        ToolkitModules.Initialize();
        Plant3DRevisionManager.Commands.Sync();
    }

    // --- Drawing List Generator --------------------------------------------------------------
    [CommandMethod("RKDRAWINGLIST", CommandFlags.Session)]
    public static void OpenDrawingListGenerator()
    {
        ToolkitModules.Initialize();
        // Null is passed so the generator opens without a preset argument.
        Plant3DDrawingList.Commands.ShowGenerator(null);
    }

    // --- Reports ------------------------------------------------------------------------------
    [CommandMethod("RKREPORT", CommandFlags.Session)]
    public static void OpenReports()
    {
        // Reports are licensed. A failed check returns before any module is prepared.
        if (!ToolkitLicense.EnsureLicensed()) return;
        ToolkitModules.Initialize();
        Plant3DReports.Commands.Show();
    }

    // --- Utilities (Settings / ACAD Export / Macro Batch) --------------------------------------
    [CommandMethod("P3DUTIL_SETTINGS")]
    public static void OpenUtilitiesSettings()
    {
        Plant3DUtilities.Commands.OpenSettings();
        // No module initialization runs before the utilities settings. The ribbon is refreshed
        // after the dialog returns.
        GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }

    [CommandMethod("RKREPORT_SETTINGS")]
    public static void OpenReportSettings()
    {
        try
        {
            var utilitiesType = typeof(Plant3DUtilities.Commands);
            // The method is looked up by reflection instead of being called directly. A direct
            // call to a method missing from an older loaded Plant3DUtilities assembly would fail
            // when this method is compiled, outside this try block. The lookup lets the code
            // report the mismatch and the loaded assembly's path instead.
            var method = utilitiesType.GetMethod(nameof(Plant3DUtilities.Commands.OpenReportSettings), Type.EmptyTypes);
            // A null here means the loaded assembly has no parameterless method of that name.
            if (method == null)
            {
                throw new MissingMethodException(
                    "The loaded Plant3DUtilities.dll is older than GarmeVia. Restart Plant 3D and NETLOAD GarmeVia.dll from the complete updated build folder.\n\nLoaded Utilities: " + utilitiesType.Assembly.Location);
            }
            // The method is static and has no parameters, so both the target and the argument list
            // are null.
            method.Invoke(null, null);
            // Runs only when the settings call returns without throwing, so a failed open leaves
            // the ribbon state untouched.
            GarmeVia.Ribbon.RibbonSetup.RefreshState();
        }
        catch (Exception ex)
        {
            // Reflection wraps anything thrown inside the invoked method in a
            // TargetInvocationException, so the inner exception is unwrapped to show the user the
            // real message rather than the wrapper's generic one.
            var inner = ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                "Report location settings could not open.\n\n" + inner.Message);
        }
    }

    [CommandMethod("P3DEXPORTACAD", CommandFlags.Session)]
    [CommandMethod("P3DEXPORTAUTOCAD", CommandFlags.Session)]
    public static void ExportPlainAutoCadDrawings()
    {
        ToolkitModules.Initialize();
        Plant3DUtilities.Commands.ExportPlainAutoCadDrawings();
    }

    [CommandMethod("P3DMACROBATCHRUN", CommandFlags.Session)]
    public static void MacroBatchRun()
    {
        ToolkitModules.Initialize();
        Plant3DUtilities.Commands.MacroBatchRun();
    }

    [CommandMethod("RQXRECORDS", CommandFlags.Session)]
    [CommandMethod("RQX_RECORDS", CommandFlags.Session)]
    public static void InspectXRecords()
    {
        ToolkitModules.Initialize();
        Plant3DUtilities.Commands.InspectXRecords();
    }

    // Opens the user-guide site in the default browser.
    [CommandMethod("GarmeVia", "P3DUTIL_USERGUIDE", null, CommandFlags.Modal, null, "https://garmevia.example/guides/", "")]
    public static void OpenUserGuide()
    {
        // Matches the help link given in the CommandMethod attribute. Change both together.
        const string url = "https://garmevia.example/guides/";
        try
        {
            // UseShellExecute is needed on .NET 8, where it defaults to false. Without it a URL is
            // treated as an executable path and fails to start.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // A failure to launch the browser is reported on the command line rather than thrown.
            // Nothing is written when there is no active document.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(
                "\nCould not open the GarmeVia guides: " + ex.Message + "\n");
        }
    }
}
