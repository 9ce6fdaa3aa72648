/*
 * Fills Plant 3D component properties from external data source rows that the user picks in a
 * dialog. Run gathers the enabled lookup profiles, the selection and the P&ID and Piping project
 * sections, then resolves the selected objects to Plant rows and requires that they share one
 * class and one section before it picks a profile, asking the user when several apply. It reads
 * the external columns and rows, groups the components by their component-property filter values
 * and narrows the external rows for each group. The groups are then shown in a modal window. On
 * OK, and once any captured read proof is confirmed current, ApplyAssignments writes the changed
 * writable mapped values through the DataLinksManager, and a summary is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Plant3DDataBridge.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DDataBridge.Sync;

public static class InteractiveLookupEngine
{
    public static void Run(Document doc, BridgeConfig config)
    {
        // Only profiles that are enabled, in interactive lookup mode and of the Plant3DProperties
        // type take part.
        var profiles = config.Configurations
            .Where(c => c.Enabled && c.Mode == ConfigurationMode.InteractiveLookup &&
                        c.Type == ConfigType.Plant3DProperties)
            .ToList();
        if (profiles.Count == 0)
        {
            Show("No enabled interactive lookup configurations were found. Add one in Data Bridge Setup.",
                MessageBoxImage.Information);
            return;
        }

        // An empty selection, from a cancelled prompt or nothing picked, ends the command without
        // a message.
        var ids = GetSelectedIds(doc);
        if (ids.Length == 0) return;
        var contexts = GetProjectContexts();
        if (contexts.Count == 0)
        {
            Show("No active Plant 3D project could be accessed.", MessageBoxImage.Warning);
            return;
        }
        // skipped counts selected objects that matched no section; it is reported only in the
        // final summary.
        var components = ResolveComponents(ids, contexts, out var skipped);
        if (components.Count == 0)
        {
            Show("None of the selected objects are linked Plant 3D components.", MessageBoxImage.Information);
            return;
        }
        // The class and section checks let later steps use components[0] for the class table, the
        // context and eligibility on behalf of all components.
        var classes = components.Select(c => c.ClassName)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (classes.Count != 1)
        {
            Show("The selected components must have the same Plant 3D class.\n\nSelected classes:\n" +
                 string.Join("\n", classes), MessageBoxImage.Warning);
            return;
        }
        var parts = components.Select(c => c.PartKey)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (parts.Count != 1)
        {
            Show("The selected components must belong to the same Plant 3D project section (3D Piping or P&ID).",
                MessageBoxImage.Warning);
            return;
        }
        var partKey = components[0].PartKey;
        // Eligibility is judged on the first component alone, which is sound only because the
        // checks above made every component share its class and section.
        var eligible = profiles.Where(p => IsEligible(p, config, components[0], contexts)).ToList();
        if (eligible.Count == 0)
        {
            Show("No interactive lookup profile applies to class '" + classes[0] + "'.", MessageBoxImage.Information);
            return;
        }
        // A single eligible profile is used directly; with several, a cancelled picker or no
        // chosen profile ends the command.
        var profile = eligible[0];
        if (eligible.Count > 1)
        {
            var picker = new ProfilePickerWindow(eligible);
            Application.ShowModalWindow(picker);
            if (picker.DialogResult != true || picker.SelectedProfile == null)
                return;
            profile = picker.SelectedProfile;
        }
        var source = config.DataSources.FirstOrDefault(d => d.Name == profile.DataSourceName);
        if (source == null) { Show("The profile '" + profile.Name + "' references a missing data source.", MessageBoxImage.Warning); return; }
        if (profile.PropertyMappings.Count == 0)
        {
            Show("The profile '" + profile.Name + "' has no property mappings configured.", MessageBoxImage.Warning);
            return;
        }

        IReadOnlyList<string> sourceColumns;
        IReadOnlyList<IReadOnlyDictionary<string, object>> externalRows;
        ODataReadProof? readProof = null;
        try
        {
            // The data source is disposed when the try block ends. Any exception while creating
            // it, validating the columns or reading the rows goes to the catch, which shows the
            // error and writes nothing.
            using var ds = ExternalDataSourceFactory.Create(source);
            sourceColumns = ds.GetColumns();
            ExternalSourceSchema.ValidateColumns([profile], sourceColumns);
            externalRows = ds.GetRows();
            // A read proof is captured only for OData and SharePoint Excel sources; for other
            // sources readProof stays null and the later currency check is skipped.
            if (ds is ODataDataSource or SharePointExcelDataSource)
                readProof = ds is ODataDataSource odata
                    ? odata.CaptureReadProof()
                    : ((SharePointExcelDataSource)ds).CaptureReadProof();
        }
        catch (Exception ex)
        {
            Show("The external data source could not be read.\n\n" + ex.Message, MessageBoxImage.Error);
            return;
        }

        // First cannot fail here, because partKey came from a component that ResolveComponents
        // matched to one of these contexts.
        var context = contexts.First(c => c.PartKey == partKey);
        var groups = BuildGroups(components, profile, context, externalRows, out var error);
        if (error != null)
        {
            Show(error, MessageBoxImage.Warning);
            return;
        }

        // The display columns fall back in stages: the profile's DisplayColumns that exist in the
        // source, else up to 8 mapped external columns that exist there, else the first 8 source
        // columns. For example, DisplayColumns ["Size","Rating"] against a source holding only
        // "size" gives ["Size"], because Contains ignores case.
        var displayColumns = profile.DisplayColumns.Where(c => sourceColumns.Contains(c, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (displayColumns.Count == 0)
            displayColumns = profile.PropertyMappings.Select(m => m.ExternalColumn)
                .Where(c => !string.IsNullOrWhiteSpace(c) && sourceColumns.Contains(c, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
        if (displayColumns.Count == 0) displayColumns = sourceColumns.Take(8).ToList();

        var window = new InteractiveLookupWindow(profile, groups, displayColumns);
        Application.ShowModalWindow(window);
        if (window.DialogResult != true) return;
        // A read proof that is no longer current, meaning the rows the user reviewed have changed,
        // aborts the command before anything is written.
        try { readProof?.EnsureCurrent(); }
        catch (Exception ex)
        {
            Show("The reviewed external rows changed or are no longer available. " + ex.Message,
                MessageBoxImage.Warning);
            return;
        }

        var result = ApplyAssignments(doc, profile, context, groups);
        var message = $"Interactive lookup complete.\n\nComponents updated: {result.Updated}\nValues written: {result.ValuesWritten}";
        if (skipped > 0) message += $"\nSelected non-Plant objects ignored: {skipped}";
        // Skipped properties are listed in sorted order, and only the first 10 warnings are shown,
        // though any warning still switches the icon.
        if (result.SkippedProperties.Count > 0)
            message += "\n\nRead-only or acquired properties skipped:\n" +
                string.Join("\n", result.SkippedProperties.OrderBy(x => x));
        if (result.Warnings.Count > 0)
            message += "\n\nWarnings:\n" + string.Join("\n", result.Warnings.Take(10));
        Show(message, result.Warnings.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Uses the pickfirst selection when it holds objects and prompts otherwise. A failed or
    /// cancelled prompt returns an empty array.
    /// </summary>
    private static ObjectId[] GetSelectedIds(Document doc)
    {
        var implied = doc.Editor.SelectImplied();
        if (implied.Status == PromptStatus.OK && implied.Value?.Count > 0)
            return implied.Value.GetObjectIds();
        var opts = new PromptSelectionOptions
        {
            MessageForAdding = "\nSelect Plant 3D components to populate: ",
            MessageForRemoval = "\nRemove components: ",
        };
        var selected = doc.Editor.GetSelection(opts);
        return selected.Status != PromptStatus.OK || selected.Value == null
            ? Array.Empty<ObjectId>() : selected.Value.GetObjectIds();
    }

    /// <summary>
    /// Ties a section key ("PnId" or "Piping") to its project part, DataLinksManager and PnP
    /// database, so lookups and writes reach the right section.
    /// </summary>
    private sealed record ProjectContext(
        string PartKey, Project Project, DataLinksManager Dlm, PnPDatabase Db);

    /// <summary>
    /// Sections are tried PnId first, then Piping. A missing or throwing section is skipped, so the
    /// list holds zero, one or two entries, and no current project gives an empty list.
    /// </summary>
    private static List<ProjectContext> GetProjectContexts()
    {
        var result = new List<ProjectContext>();
        var project = PlantApplication.CurrentProject;
        if (project == null) return result;
        foreach (var part in new[] { "PnId", "Piping" })
        {
            try
            {
                var projectPart = project.ProjectParts?[part]; if (projectPart == null) continue;
                var dlm = projectPart.DataLinksManager;
                result.Add(new ProjectContext(part, projectPart, dlm, dlm.GetPnPDatabase()));
            }
            catch
            {
                // Try the next Plant 3D project section.
            }
        }
        return result;
    }

    /// <summary>
    /// For each ObjectId, tries each section in order. A negative row id means the object is not
    /// linked in that section. The first section whose class table yields a row with that PnPID
    /// wins, and the loop breaks. For example, 5 ids of which 3 are linked give 3 components and
    /// skipped = 2.
    /// </summary>
    private static List<InteractiveComponent> ResolveComponents(
        ObjectId[] ids, List<ProjectContext> contexts, out int skipped)
    {
        var result = new List<InteractiveComponent>();
        skipped = 0;
        foreach (var id in ids)
        {
            var found = false;
            foreach (var context in contexts)
            {
                try
                {
                    var rowId = context.Dlm.FindAcPpRowId(id);
                    if (rowId < 0) continue;
                    var className = context.Dlm.GetObjectClassname(rowId);
                    var row = context.Db.Tables[className]?.Select("PnPID=" + rowId).FirstOrDefault();
                    if (row == null) continue;
                    result.Add(new InteractiveComponent(id, context.PartKey, rowId, className,
                        ReadTag(row), ReadAllValues(row)));
                    found = true;
                    break;
                }
                catch
                {
                    // The ObjectId belongs to another project section.
                }
            }
            if (!found) skipped++;
        }
        return result;
    }

    /// <summary>
    /// The data source must exist, its Scope must match the section (Plant3D for Piping, PnID for
    /// PnId), and an empty SelectedClasses accepts every class. Otherwise the component's class
    /// table must exist and its IsKindOf must accept one of the selected classes.
    /// </summary>
    private static bool IsEligible(
        BridgeConfiguration profile, BridgeConfig config,
        InteractiveComponent component, List<ProjectContext> contexts)
    {
        var source = config.DataSources.FirstOrDefault(d => d.Name == profile.DataSourceName);
        if (source == null) return false;
        if (component.PartKey == "Piping" && source.Scope != ClassScope.Plant3D) return false;
        if (component.PartKey == "PnId" && source.Scope != ClassScope.PnID) return false;
        if (source.SelectedClasses.Count == 0) return true;
        var table = contexts.FirstOrDefault(c => c.PartKey == component.PartKey)?.Db.Tables[component.ClassName];
        return table != null && source.SelectedClasses.Any(table.IsKindOf);
    }

    /// <summary>
    /// Returns an empty list with error set when a component-property filter has no local property,
    /// or when a selected component lacks that property in its ReadAllValues snapshot. Unreadable
    /// columns therefore count as unavailable.
    /// </summary>
    private static List<InteractiveLookupGroup> BuildGroups(
        List<InteractiveComponent> components, BridgeConfiguration profile, ProjectContext context,
        IReadOnlyList<IReadOnlyDictionary<string, object>> externalRows, out string? error)
    {
        error = null;
        var componentFilters = profile.InteractiveFilters
            .Where(f => f.Source == InteractiveFilterSource.ComponentProperty).ToList();
        foreach (var filter in componentFilters)
        {
            if (string.IsNullOrWhiteSpace(filter.LocalProperty))
            {
                error = "Interactive filter for external column '" + filter.ExternalColumn + "' has no component property configured.";
                return new List<InteractiveLookupGroup>();
            }
            if (components.Any(c => !c.Values.ContainsKey(filter.LocalProperty)))
            {
                error = $"Property '{filter.LocalProperty}' is not available on every selected {components[0].ClassName} component.";
                return new List<InteractiveLookupGroup>();
            }
        }

        var grouped = components.GroupBy(c => string.Join("\u001F", componentFilters.Select(f =>
            Normalize(c.Values.GetValueOrDefault(f.LocalProperty)))));
        var result = new List<InteractiveLookupGroup>();
        var table = context.Db.Tables[components[0].ClassName];
        foreach (var grouping in grouped)
        {
            var items = grouping.ToList();
            var groupValues = componentFilters.ToDictionary(f => f.LocalProperty,
                f => Normalize(items[0].Values.GetValueOrDefault(f.LocalProperty)), StringComparer.OrdinalIgnoreCase);
            var filtered = externalRows.AsEnumerable();
            // UserChoice filters are not applied here. A FixedValue filter matches the configured
            // value, and a ComponentProperty filter matches the group's value. Rows lacking the
            // filter's column are dropped, and the values are compared after normalizing, ignoring
            // case.
            foreach (var filter in profile.InteractiveFilters.Where(f => f.Source != InteractiveFilterSource.UserChoice))
            {
                var wanted = filter.Source == InteractiveFilterSource.FixedValue
                    ? Normalize(filter.FixedValue) : groupValues.GetValueOrDefault(filter.LocalProperty, "");
                filtered = filtered.Where(r =>
                    r.TryGetValue(filter.ExternalColumn, out var value) &&
                    string.Equals(Normalize(value), wanted, StringComparison.OrdinalIgnoreCase));
            }
            // Writable is tested before Acquired, so a column that passes both tests is labelled
            // Writable. The labels come from the one class table shared by every group.
            var mappingStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mapping in profile.PropertyMappings)
                mappingStatus[mapping.LocalProperty] =
                    SyncEngine.IsWritableColumn(context.Project, table, mapping.LocalProperty) ? "Writable"
                    : SyncEngine.IsAcquiredColumn(context.Project, table, mapping.LocalProperty) ? "Acquired"
                    : "Read-only";
            var label = componentFilters.Count == 0
                ? items[0].ClassName
                : string.Join(", ", componentFilters.Select(f => f.LocalProperty + "=" + groupValues[f.LocalProperty]));
            // ToList materializes the deferred filter chain once, here, for each group.
            result.Add(new InteractiveLookupGroup(
                $"{label} ({items.Count})", items, filtered.ToList(), mappingStatus));
        }
        return result;
    }

    /// <summary>
    /// Runs under a document lock and one transaction. Groups without a SelectedRow are skipped,
    /// and each component's row is reopened by its PnPID before the mapped values are compared.
    /// </summary>
    private static InteractiveApplyResult ApplyAssignments(
        Document doc, BridgeConfiguration profile, ProjectContext context,
        List<InteractiveLookupGroup> groups)
    {
        var result = new InteractiveApplyResult();
        try
        {
            using var lockDoc = doc.LockDocument();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            foreach (var group in groups)
            {
                if (group.SelectedRow == null) continue;
                foreach (var component in group.Components)
                {
                    var row = context.Db.Tables[component.ClassName]
                        .Select("PnPID=" + component.RowId).FirstOrDefault();
                    if (row == null)
                    {
                        result.Warnings.Add("Component " + component.Tag + " could not be reopened.");
                        continue;
                    }
                    var names = new StringCollection();
                    var values = new StringCollection();
                    foreach (var mapping in profile.PropertyMappings)
                    {
                        // A non-writable property is recorded as Class.Property and never written,
                        // even when an external value exists.
                        if (!SyncEngine.IsWritableColumn(context.Project,
                            context.Db.Tables[component.ClassName], mapping.LocalProperty))
                        {
                            result.SkippedProperties.Add(component.ClassName + "." + mapping.LocalProperty);
                            continue;
                        }
                        string incoming;
                        // A non-empty StaticValue takes precedence over the external column. A
                        // missing column yields null, and blank values are skipped, so blanks
                        // never overwrite existing data.
                        if (!string.IsNullOrEmpty(mapping.StaticValue)) incoming = mapping.StaticValue;
                        else incoming = group.SelectedRow!.TryGetValue(mapping.ExternalColumn, out var raw)
                            ? SyncEngine.FormatExternalValue(raw) : null!;
                        if (string.IsNullOrWhiteSpace(incoming)) continue;
                        try
                        {
                            var existing = row[mapping.LocalProperty]?.ToString() ?? "";
                            // An existing value that matches exactly (ordinal) is left alone, so
                            // only real changes are sent and counted.
                            if (string.Equals(existing, incoming, StringComparison.Ordinal)) continue;
                            names.Add(mapping.LocalProperty);
                            values.Add(incoming);
                        }
                        catch (Exception ex)
                        {
                            result.Warnings.Add($"{component.Tag}: {mapping.LocalProperty} - {ex.Message}");
                        }
                    }
                    if (names.Count == 0) continue;
                    try
                    {
                        // All changed properties of a component go in one SetProperties call. The
                        // Updated and ValuesWritten counters grow only when that call succeeds; a
                        // failure becomes a warning and the loop moves on to the next component.
                        context.Dlm.SetProperties(component.ObjectId, names, values);
                        result.ValuesWritten += names.Count;
                        result.Updated++;
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add(component.Tag + ": drawing property update failed - " + ex.Message);
                    }
                }
            }
            tr.Commit();
        }
        catch (Exception ex)
        {
            // An exception outside the per-property and per-component handlers, for example while
            // locking or opening the transaction, becomes a warning and skips Commit.
            result.Warnings.Add(ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Takes a case-insensitive snapshot of every readable column. A column that throws is left
    /// out, and a failure while listing the columns returns whatever was gathered so far.
    /// </summary>
    private static Dictionary<string, object> ReadAllValues(PnPRow row)
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (PnPColumn column in row.Table.AllColumns)
            {
                try { values[column.Name] = row[column.Name]; }
                catch { /* This column is not readable for the component. */ }
            }
        }
        catch
        {
            // Individual property lookups remain available.
        }
        return values;
    }

    /// <summary>
    /// Returns the first non-blank value among Tag, TagName and PnPID, tried in that order, and
    /// "(untagged)" when none yields one.
    /// </summary>
    private static string ReadTag(PnPRow row)
    {
        foreach (var name in new[] { "Tag", "TagName", "PnPID" })
        {
            try
            {
                var value = row[name]?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value!;
            }
            catch
            {
                // The property is not available on this component type.
            }
        }
        return "(untagged)";
    }

    /// <summary>
    /// Uses SyncEngine's formatting and then trims, turning null into "", so component and external
    /// values compare on the same terms.
    /// </summary>
    private static string Normalize(object? value) =>
        SyncEngine.FormatExternalValue(value)?.Trim() ?? "";

    /// <summary>
    /// Every message uses the same caption and a single OK button, and only the icon varies.
    /// </summary>
    private static void Show(string message, MessageBoxImage image) =>
        MessageBox.Show(message, "External Data Bridge - Interactive Lookup",
            MessageBoxButton.OK, image);
}
