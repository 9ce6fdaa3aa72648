/*
 * Keeps one shared color rule engine for the session, records which stored color set is active and
 * forwards engine legend changes through its own static event. Apply checks for an open drawing
 * and a property to color by, then hands the set to the engine. On success it records the entry,
 * reports the engine's summary and raises ActiveChanged. A cancelled run leaves things as they
 * were, while any other failure also calls Off. Lookups by key or by typed name read the
 * ColorSetStore catalog each time, and Off clears the engine while ignoring its errors.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Plant3DColorRules.Core;

namespace Plant3DColorRules;

public static class ColorRuleService
{
    /// <summary>
    /// Created once, when the type is first used, so every caller shares the same engine state and
    /// the same forwarded LegendChanged subscription.
    /// </summary>
    static readonly Engine.IColorRuleEngine EngineInstance = CreateEngine();
    public static Engine.IColorRuleEngine Engine => EngineInstance;
    public static ColorSetEntry? ActiveEntry { get; private set; }
    public static string? ActiveKey => ActiveEntry?.Key;
    public static event EventHandler? ActiveChanged;
    public static event EventHandler? LegendChanged;
    public static bool IsActive => EngineInstance.IsActive;
    public static bool Verbose { get => EngineInstance.Verbose; set => EngineInstance.Verbose = value; }
    /// <summary>
    /// Any exception from the engine becomes ColorRuleLegend.Empty, so legend callers never need
    /// their own error handling.
    /// </summary>
    public static Engine.ColorRuleLegend GetLegend() { try { return EngineInstance.GetLegend(); } catch { return Plant3DColorRules.Engine.ColorRuleLegend.Empty; } }
    static Engine.IColorRuleEngine CreateEngine()
    {
        var engine = new Engine.ColorRuleEngine();
        // The static class has no instance to send, so the event is re-raised with a null sender.
        engine.LegendChanged += delegate { LegendChanged?.Invoke(null, EventArgs.Empty); };
        return engine;
    }

    /// <summary>Recolor the active drawing from a stored color set.</summary>
    public static bool Apply(ColorSetEntry entry, Action<string>? report = null)
    {
        if (entry == null)
            return false;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) { report?.Invoke("Open a Plant 3D drawing first."); return false; }
        if (string.IsNullOrWhiteSpace(entry.Set.PropertyName)) { report?.Invoke($"Color set '{entry.Name}' has no property to color by. Edit it in Color Rules Settings."); return false; }
        string summary;
        // Cancellation only reports and returns. The other two catch blocks also call Off, so
        // ActiveEntry and the engine are cleared after a failed apply.
        try { summary = EngineInstance.Apply(entry.Set, doc); }
        catch (OperationCanceledException) { report?.Invoke("Color Rules activation cancelled. The current display is unchanged."); return false; }
        catch (InvalidOperationException ex) { report?.Invoke(ex.Message); Off(); return false; }
        catch (Exception ex) { report?.Invoke($"Color set '{entry.Name}' could not be applied: {ex.Message}"); Off(); return false; }
        // Set before the report and the event, so ActiveChanged handlers already see the new
        // entry.
        ActiveEntry = entry;
        report?.Invoke(summary);
        ActiveChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    public static bool ApplyByKey(string key, Action<string>? report = null)
    {
        // Keys match case-insensitively, and the first matching catalog entry wins.
        var entry = ColorSetStore.LoadCatalog().FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            report?.Invoke("The selected color set no longer exists.");
            // The caller held a key that the catalog no longer contains, so the store is told its
            // catalog changed.
            ColorSetStore.NotifyCatalogChanged();
            return false;
        }
        return Apply(entry, report);
    }

    /// <summary>Resolve a typed color set name: display name exact, else Name exact (ordered by origin), else null.</summary>
    public static ColorSetEntry? FindByName(string text)
    {
        // Whitespace is trimmed first and then surrounding double quotes, so input such as "Pipes"
        // in quotes becomes Pipes.
        var input = (text ?? "").Trim().Trim('"');
        if (input.Length == 0)
            return null;
        var catalog = ColorSetStore.LoadCatalog();
        var byDisplayName = catalog.FirstOrDefault(e => string.Equals(e.DisplayName, input, StringComparison.OrdinalIgnoreCase));
        if (byDisplayName != null)
            return byDisplayName;
        // No display name matched, so several entries may share this Name. The one with the lowest
        // Origin value is chosen.
        return catalog.Where(e => string.Equals(e.Name, input, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Origin)
            .FirstOrDefault();
    }

    /// <summary>Remove the active drawing's color rules and restore displayed colors.</summary>
    public static void Off()
    {
        // Captured before Clear, so ActiveChanged fires only if a set or the engine was active.
        // Clear errors are swallowed, and the entry is still dropped.
        var wasActive = ActiveEntry != null || EngineInstance.IsActive;
        try { EngineInstance.Clear(); }
        catch { }
        ActiveEntry = null;
        if (wasActive)
            ActiveChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void ResetForProjectChange() { Off(); ColorSetStore.NotifyCatalogChanged(); }
}
