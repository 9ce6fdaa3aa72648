/*
 * Keeps, for each user, the part placed most recently for each spec and category, in a JSON file
 * under the project folder. It uses these records to pick double-click targets and build tooltip
 * text. The constructor names the file from a SHA-256 hash of the domain and user name, loads it
 * and drops invalid entries. Remember replaces the entry for the row's spec and category and
 * rewrites the file. FindAvailable maps a remembered entry back to a visible row by size-record
 * GUID, spec, type and category.
 */
using Plant3DSpecSearch.Models;
using System.Text.Json;
using System.Security.Cryptography;

namespace Plant3DSpecSearch.Core;

/// <summary>Per-user most recent part, kept for each spec and category.</summary>
internal sealed class QuickAccessRecentParts
{
    private readonly string? _path; private readonly List<QuickAccessRecentPart> _parts;
    /// <summary>
    /// Without a project folder _path stays null and the list lives only in memory.
    /// </summary>
    public QuickAccessRecentParts(string? projectFolder) {
        if (!string.IsNullOrWhiteSpace(projectFolder))
            using (var sha = SHA256.Create()) {
                var user = System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    Environment.UserDomainName + "\\" + Environment.UserName))).Replace("-", "").ToLowerInvariant();
                _path = Path.Combine(projectFolder, "Related Files", "GarmeVia", "QuickAccess." + user + ".user.json");
            }
        // A missing file, a read error or invalid JSON all give an empty list.
        try { _parts = _path is not null && File.Exists(_path)
            ? JsonSerializer.Deserialize<List<QuickAccessRecentPart>>(File.ReadAllText(_path)) ?? new() : new(); }
        catch { _parts = new(); }
        // Drops null entries, entries with an empty GUID and entries with a blank spec, so later
        // lookups can rely on both.
        _parts.RemoveAll(part => part is null || part.Identity == Guid.Empty || string.IsNullOrWhiteSpace(part.Spec));
    }
    /// <summary>
    /// LastOrDefault picks the newest entry if a loaded file holds duplicates for one spec and
    /// category.
    /// </summary>
    public QuickAccessRecentPart? Get(string spec, QuickAccessCategory category) =>
        _parts.LastOrDefault(part => part.Category == category && string.Equals(part.Spec, spec, StringComparison.OrdinalIgnoreCase));
    public void Remember(SpecSearchRow row) {
        // Rows with no category, no size-record GUID or a blank spec are not remembered.
        if (QuickAccessCatalog.Classify(row) is not { } category ||
            Identity(row) is not { } identity || string.IsNullOrWhiteSpace(row.Spec)) return;
        // Keeps at most one entry per spec and category.
        _parts.RemoveAll(part => part.Category == category && string.Equals(part.Spec, row.Spec, StringComparison.OrdinalIgnoreCase));
        _parts.Add(new() { Spec = row.Spec, Category = category, Identity = identity, Type = row.Type, Description = row.LongDescription,
            ItemCode = row.ItemCode, Size = QuickAccessCatalog.PartSizeLabel(row) });
        if (_path is null) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writes a temporary file first, copies it over the target and then deletes it. Any
            // failure leaves the in-memory list updated.
            var tmp = _path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(_parts));
            File.Copy(tmp, _path, true); File.Delete(tmp); }
        catch { /* preference cache is best-effort only */ }
    }
    public SpecSearchRow? FindAvailable(string spec, QuickAccessCategory category, IEnumerable<SpecSearchRow> visible)
    {
        var recent = Get(spec, category);
        // The remembered part counts as available only if a visible row has the same identity,
        // spec, type and category.
        return recent is null ? null : visible.FirstOrDefault(row => Identity(row) == recent.Identity &&
            string.Equals(row.Spec, spec, StringComparison.OrdinalIgnoreCase) && string.Equals(row.Type, recent.Type, StringComparison.OrdinalIgnoreCase)
            && QuickAccessCatalog.Classify(row) == category);
    }
    public SpecSearchRow? DoubleClickTarget(string spec, QuickAccessCategory category, IReadOnlyList<SpecSearchRow> visible) =>
        FindAvailable(spec, category, visible) ?? (visible.Count == 1 ? visible[0] : null);
    /// <summary>
    /// Two lines: the last-used part and whether it is still available, then what a double-click
    /// would do.
    /// </summary>
    public string ToolTip(string spec, QuickAccessCategory category, IReadOnlyList<SpecSearchRow> visible) {
        var recent = Get(spec, category);
        var last = recent is null ? "No part used in this category for this spec yet." :
            "Last used: " + Describe(recent.Description, recent.ItemCode, recent.Size) +
            (FindAvailable(spec, category, visible) is null ? "\nLast used part is unavailable with the current spec, size or search." : "");
        var target = DoubleClickTarget(spec, category, visible);
        var action = target is null ? "Single-click to browse; choose a part from the list." :
            "Double-click to " + (category == QuickAccessCategory.Pipe ? "route" : "insert") + ": " + Describe(target.LongDescription, target.ItemCode, QuickAccessCatalog.PartSizeLabel(target));
        return last + "\n" + action;
    }
    private static string Describe(string description, string code, string size) =>
        string.Join(" · ", new[] { description, code, size }.Where(value => !string.IsNullOrWhiteSpace(value)));
    /// <summary>
    /// Uses the same SizeRecordId then PartSizeRecordId order as placement, returning null for a
    /// blank, unparseable or empty GUID.
    /// </summary>
    private static Guid? Identity(SpecSearchRow row) {
        var raw = row.GetValue("SizeRecordId");
        if (string.IsNullOrWhiteSpace(raw)) raw = row.GetValue("PartSizeRecordId");
        return Guid.TryParse(raw, out var identity) && identity != Guid.Empty ? identity : null;
    }
}

/// <summary>
/// One serialized entry. Identity holds the size-record GUID and Size the display label.
/// </summary>
internal sealed class QuickAccessRecentPart
{
    public string Spec { get; set; } = "";
    public QuickAccessCategory Category { get; set; }
    public Guid Identity { get; set; }
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public string ItemCode { get; set; } = "";
    public string Size { get; set; } = "";
}
