/*
 * Runs the external data sync for one drawing and reports the outcome in two ways: a text summary
 * on the drawing's command line and, when asked, a warning dialog listing mappings that were
 * skipped because they target acquired properties. The dialog builder is also public, so it can be
 * shown for a result obtained elsewhere.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDataBridge.Config;
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace Plant3DDataBridge.Sync;

public static class SyncRunner
{
    public static SyncResult RunAndReport(Document doc, BridgeConfig config, bool showPopup)
    {
        // The run comes before any reporting, and its result is returned unchanged whatever the
        // reporting steps do.
        SyncResult result = SyncEngine.Run(doc, config, false);

        try
        {
            // A failure writing to the command line is swallowed, so it can't keep the result from
            // reaching the caller.
            doc.Editor.WriteMessage("\nExternal Data Bridge result:\n" + result.Format());
        }
        catch
        {
            // Ignore editor message failures.
        }

        // The dialog appears only when the caller asks for it and at least one mapping was
        // skipped; with an empty list there is no popup even when showPopup is true.
        if (showPopup && result.AcquiredBlocks.Count > 0)
        {
            ShowAcquiredPropertyWarning(result);
        }

        return result;
    }

    private static void ShowAcquiredPropertyWarning(SyncResult result)
    {
        ShowAcquiredPropertyWarningPublic(result);
    }

    public static void ShowAcquiredPropertyWarningPublic(SyncResult result)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("The following mappings target acquired properties and were NOT written:");
        sb.AppendLine();

        // Sorted case-insensitively by config, then class, then property, so entries from the same
        // config and class sit together.
        foreach (AcquiredBlock block in result.AcquiredBlocks
            .OrderBy(b => b.ConfigName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.ClassName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(b => b.PropertyName, StringComparer.OrdinalIgnoreCase))
        {
            sb.AppendLine($"  • [{block.ConfigName}]  {block.ClassName}.{block.PropertyName}");
        }

        sb.AppendLine();
        sb.AppendLine("An \"acquired\" property's value is inherited from a parent object");
        sb.AppendLine("(for example, a ball valve's Size comes from its Pipe Line Segment).");
        sb.AppendLine("PLANTREFRESHACQPROPERTY would reset any external write on the next run,");
        sb.AppendLine("so External Data Bridge refuses to write these.");
        sb.AppendLine();
        sb.AppendLine("To set the value, do one of the following manually:");
        sb.AppendLine("  1. In the Properties palette, right-click the property and choose");
        sb.AppendLine("     \"Override mode\", then set the value. The property keeps your");
        sb.AppendLine("     value until you switch it back to \"Acquire mode\".");
        sb.AppendLine("  2. Change the value on the parent object (e.g. the Pipe Line");
        sb.AppendLine("     Segment) — every child that is still in Acquire mode will");
        sb.AppendLine("     pick up the new value automatically.");

        // Modal call: it blocks until the user clicks OK, so when the dialog is shown RunAndReport
        // returns only after it closes.
        MessageBox.Show(
            sb.ToString(),
            "External Data Bridge — acquired properties skipped",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
