/*
 * Registers the Color Rules commands for settings, apply, off and legend, and each one stops early
 * unless the license guard passes. The ribbon entry points pass their work through the command
 * line. ApplyFromRibbon stores the chosen key in _pendingRibbonKey and sends RKCOLORRULES_APPLY,
 * which uses that key instead of prompting. Typed use of Apply prompts for a name, accepts
 * "*verbose" as a toggle for engine output, and lists the available names when nothing matches.
 * All messages go to the active editor through Write.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Plant3DColorRules.Core;
using Plant3DColorRules.UI;
using Plant3DToolkit.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DColorRules;

public static class Commands
{
    /// <summary>
    /// Written by ApplyFromRibbon and consumed by the next run of Apply.
    /// </summary>
    static string? _pendingRibbonKey;

    [CommandMethod("RKCOLORRULES_SETTINGS", CommandFlags.Modal)]
    public static void ShowSettings()
    {
            if (!CheckLicense()) {
                return;
            }
        Application.ShowModalWindow(new ColorRulesSettingsWindow());
    }

    [CommandMethod("RKCOLORRULES_OFF", CommandFlags.Modal)]
    public static void Off()
    {
            if (!CheckLicense()) {
                return;
            }
        ColorRuleService.Off();
        Write("Color Rules off.");
    }

    [CommandMethod("RKCOLORRULES_APPLY", CommandFlags.Modal)]
    public static void Apply()
    {
            if (!CheckLicense()) {
                return;
            }
        var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
        if (ed is null)
            return;
        // Reads and clears the key in one atomic step, so a ribbon key is used once and the next
        // typed run prompts again.
        var pendingRibbonKey = System.Threading.Interlocked.Exchange(ref _pendingRibbonKey, null);
        if (pendingRibbonKey != null)
        {
            ColorRuleService.ApplyByKey(pendingRibbonKey, Write);
            return;
        }

        // AllowSpaces lets names that contain spaces be entered without the space ending the
        // input.
        var pso = new PromptStringOptions("\nColor set name (optionally \"Name (Local|Shared|Project)\"): ")
        {
            AllowSpaces = true
        };
        var pr = ed.GetString(pso);
        if (pr.Status != PromptStatus.OK)
            return;
        var text = (pr.StringResult ?? "").Trim();
        if (text.Length == 0)
            return;
        // This keyword is checked before the name lookup, so a color set with that exact name
        // could not be applied from here.
        if (string.Equals(text, "*verbose", StringComparison.OrdinalIgnoreCase))
        {
            ColorRuleService.Verbose = !ColorRuleService.Verbose;
            Write("Color Rules verbose output " + (ColorRuleService.Verbose ? "on" : "off") + ".");
            return;
        }
        var entry = ColorRuleService.FindByName(text);
        if (entry == null)
        {
            // Display names are listed because FindByName tries them first.
            var names = ColorSetStore.LoadCatalog().Select(e => e.DisplayName).ToList();
            Write(names.Count == 0
                ? $"Color set '{text}' not found. No color sets are saved yet (RKCOLORRULES_SETTINGS)."
                : $"Color set '{text}' not found. Available: {string.Join(", ", names)}");
            return;
        }
        ColorRuleService.Apply(entry, Write);
    }

    [CommandMethod("RKCOLORRULES_LEGEND", CommandFlags.Modal)]
    public static void ShowLegend()
    {
            if (!CheckLicense()) {
                return;
            }
        ColorRulesLegendWindow.ShowLegend();
    }

        /// <summary>
        /// The license is checked here and again when the queued RKCOLORRULES_APPLY runs.
        /// </summary>
        public static void ApplyFromRibbon(string entryKey) {
            if (!CheckLicense()) {
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null)
                return;
            _pendingRibbonKey = entryKey;
            // The trailing space submits the command. The arguments activate the document, skip
            // wrapping up an inactive document and do not echo the command.
            doc.SendStringToExecute("RKCOLORRULES_APPLY ", true, false, false);
        }

        public static void OffFromRibbon() {
            if (!CheckLicense()) {
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            // With no document, or outside application context, Off runs directly. From
            // application context the command is queued instead.
            if (doc is null || !Application.DocumentManager.IsApplicationContext) {
                Off();
                return;
            }
            doc.SendStringToExecute("RKCOLORRULES_OFF ", true, false, false);
        }

        static void Write(string message)
        {
            // With no active document or editor, the message is silently dropped.
            Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\n" + message);
        }
        
        private static bool CheckLicense() {
            // The editor is captured before the guard runs, so any license message is written to
            // it when one exists.
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            return FeatureLicenseGuard.EnsureLicensed(delegate(string msg) {
                ed?.WriteMessage("\n" + msg);
            });
        }
    }
