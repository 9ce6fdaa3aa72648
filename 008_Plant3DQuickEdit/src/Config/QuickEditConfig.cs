/*
 * Stores per-class property palette settings for the PnID and Plant3D scopes and turns them into a
 * resolved palette for a class chain. Each scope maps class names, ignoring case, to
 * ClassSettings. These hold legacy flat lists (Visible, ReadOnly, DisplayNames, QuickEditColumns)
 * alongside grouped PaletteGroup rows. ResolvePalette first folds the chain's flat lists into one
 * "general" group, then lets PaletteBuilder merge each class's groups from root to leaf and build
 * sorted, visible-only groups. The seeding methods write a default palette, recognise earlier
 * machine-written seeds by their exact shape, and stamp NativeDefaultsVersion so that later calls
 * skip customised classes.
 */
using System.Collections.Generic;
using System.Linq;
using Plant3DQuickEdit.Plant;

namespace Plant3DQuickEdit.Config;

public class QuickEditConfig
{
    /// <summary>
    /// Set to CurrentVersion by every seeding call that writes a class.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    public const int CurrentVersion = 3;
    /// <summary>
    /// Classes stamped below this value also get MigrateIncorrectBrowsableDefaults when they are
    /// revisited.
    /// </summary>
    private const int NativePaletteRepairVersion = 2;
    /// <summary>
    /// Any class stamped below this value is revisited by SeedDefaultGroupsForClass.
    /// </summary>
    internal const int CurrentNativeDefaultsVersion = 4;

    /// <summary>Off by default.</summary>
    public bool SelectionQuickEditEnabled { get; set; } = false;

    /// <summary>
    /// Rows that the migration strips from the visible selection unless the native defaults include
    /// them, discarding any explicit override they carry.
    /// </summary>
    private static readonly HashSet<string> IncorrectBrowsableDefaults = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "COG X", "COG Y", "COG Z"
    };

    // Rows whose joint presence in Visible marks a full-catalogue seed.
    private static readonly string[] FullCatalogueFingerprint =
    {
        "Position X", "Position Y", "Position Z",
        "SpecRecordId", "DesignPressureFactor"
    };

    public ScopeConfig PnID { get; set; } = new();
    public ScopeConfig Plant3D { get; set; } = new();

    /// <summary>
    /// Any scope other than PnID uses the Plant3D settings.
    /// </summary>
    public ScopeConfig For(ClassScope scope) => scope == ClassScope.PnID ? PnID : Plant3D;

    /// <summary>
    /// Returns the union of the column settings of every class in the chain.
    /// </summary>
    public ResolvedClassSettings Resolve(IReadOnlyList<string> classChain, ClassScope scope)
    {
        // Visible and ReadOnly are sets, so a column named by several classes appears once; a
        // later class overwrites a display name. Classes without an entry are skipped, so an empty
        // or unknown chain gives empty settings.
        var resolved = new ResolvedClassSettings();
        var scopeConfig = For(scope);

        foreach (var cls in classChain.Reverse())  // root → leaf, leaf wins
        {
            if (!scopeConfig.Classes.TryGetValue(cls, out var settings)) continue;
            foreach (var v in settings.Visible) resolved.Visible.Add(v);
            foreach (var r in settings.ReadOnly) resolved.ReadOnly.Add(r);
            foreach (var (k, v) in settings.DisplayNames) resolved.DisplayNames[k] = v;
            // This Contains check is case-sensitive, unlike the sets above, so names differing
            // only in case are both kept, in first-seen order.
            foreach (var k in settings.QuickEditColumns)
                if (!resolved.QuickEditColumns.Contains(k)) resolved.QuickEditColumns.Add(k);
        }

        return resolved;
    }

    public ResolvedPalette ResolvePalette(IReadOnlyList<string> classChain, ClassScope scope)
    {
        var scopeConfig = For(scope);
        var builder = new PaletteBuilder();

        // The flat lists are migrated first because MigrateFromLegacyVisible replaces any group
        // with Id "general". Class groups merged after it keep such a column visible unless their
        // row has VisibilityOverride false. classChain[0] is recorded as the source class of
        // migrated rows, and an empty chain records an empty name.
        var flat = Resolve(classChain, scope);
        if (flat.Visible.Count > 0)
            builder.MigrateFromLegacyVisible(flat, classChain.Count > 0 ? classChain[0] : "");

        foreach (var cls in classChain.Reverse())
        {
            if (!scopeConfig.Classes.TryGetValue(cls, out var settings)) continue;
            // A class with only flat lists contributes through the migrated group alone.
            if (settings.Groups.Count == 0) continue;
            builder.MergeClass(settings.Groups, cls);
        }
        return builder.Build();
    }

    /// <summary>
    /// Per-class seed: if the class has nothing configured, write a default palette of its
    /// user-facing columns with the native selection visible.
    /// </summary>
    public bool SeedDefaultGroupsForClass(ClassScope scope, string className)
    {
        if (string.IsNullOrWhiteSpace(className)) return false;
        var scopeConfig = For(scope);
        bool existed = scopeConfig.Classes.TryGetValue(className, out var cls);
        // needsSeed covers a missing or null entry and the two shapes
        // IsUnconfiguredOrLegacyHiddenSeed recognises. repairNativeDefaults covers any other class
        // stamped below CurrentNativeDefaultsVersion, including 0 for settings that never recorded
        // one.
        bool needsSeed = !existed || cls is null || IsUnconfiguredOrLegacyHiddenSeed(cls);
        bool repairNativeDefaults = cls is not null
            && cls.NativeDefaultsVersion < CurrentNativeDefaultsVersion;
        if (!needsSeed && !repairNativeDefaults) return false;

        // Without native palette columns or user-facing columns nothing is written and the stamp
        // is not set, so a later call tries again.
        if (!PlantClassProvider.TryGetNativePaletteColumns(scope, className, out var defaultColumns))
            return false;
        var userFacing = PlantClassProvider.GetUserFacingColumns(scope, className);
        if (userFacing.Count == 0) return false;

        // GetOrAdd only runs when the class had no usable entry. An existing null value is replaced
        // in the dictionary by a new instance.
        cls ??= scopeConfig.GetOrAdd(className) ?? (scopeConfig.Classes[className] = new ClassSettings());

        // Example: native columns {Size, Tag} and user-facing [Tag, Size, Spec] give rows Tag,
        // Size, Spec at orders 0 to 2, with Spec hidden and Visible = [Tag, Size].
        var selected = defaultColumns.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        if (needsSeed)
        {
            ApplyNativeDefaults(cls, userFacing, selected);
        }
        else if (IsUntouchedEssentialSeed(cls))
        {
            // An essential preset that nobody has edited is also replaced by the native defaults.
            ApplyNativeDefaults(cls, userFacing, selected);
        }
        else if (cls.NativeDefaultsVersion < NativePaletteRepairVersion)
        {
            // Older customised classes keep their choices, apart from the corrections this
            // migration makes.
            MigrateIncorrectBrowsableDefaults(cls, selected);
        }

        // Also reached when no branch ran, for a customised class stamped 2 or 3; then only the
        // stamps change, and true is still returned.
        cls.NativeDefaultsVersion = CurrentNativeDefaultsVersion;
        Version = CurrentVersion;
        return true;
    }

    /// <summary>
    /// Unlike SeedDefaultGroupsForClass, this overwrites any existing customisation. Blank names
    /// are dropped and duplicates collapse to their first occurrence, ignoring case and keeping the
    /// caller's order. False means there was no usable column or no preset match, and nothing
    /// changed.
    /// </summary>
    public bool ApplyEssentialPresetForClass(ClassScope scope, string className, IEnumerable<string> availableColumns)
    {
        if (string.IsNullOrWhiteSpace(className)) return false;

        var userFacing = availableColumns
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (userFacing.Count == 0) return false;

        var essential = EssentialPropertyPreset.Resolve(userFacing);
        if (essential.Count == 0) return false;

        var cls = For(scope).GetOrAdd(className);
        ApplyEssentialDefaults(cls, userFacing, essential);
        cls.NativeDefaultsVersion = CurrentNativeDefaultsVersion;
        Version = CurrentVersion;
        return true;
    }

    /// <summary>
    /// Writes one headline "Essential" group holding every column. Essential rows are visible and
    /// carry the preset's display name, priority and read-only flag; all other rows are hidden at
    /// priority 100, so they sort after. The flat lists are rewritten to the essential selection.
    /// IsUntouchedEssentialSeed checks for exactly this output, so a change here must be matched
    /// there.
    /// </summary>
    private static void ApplyEssentialDefaults(
        ClassSettings cls,
        IReadOnlyList<string> columns,
        IReadOnlyList<EssentialPropertySelection> essential)
    {
        // Essential names must be distinct ignoring case, since ToDictionary throws on duplicate
        // keys.
        var essentialByName = essential.ToDictionary(
            property => property.Name,
            property => property,
            System.StringComparer.OrdinalIgnoreCase);

        var group = new PaletteGroup
        {
            Id = "general",
            Title = "Essential",
            Order = 0,
            IsCollapsedByDefault = false,
            IsHeadline = true
        };

        // Retain the full native class order; curation may hide rows but never silently drops them.
        int order = 0;
        foreach (var name in columns)
        {
            essentialByName.TryGetValue(name, out var essentialProperty);

            group.Properties.Add(new PaletteProperty
            {
                Name = name,
                DisplayName = essentialProperty?.DisplayName,
                Order = order++,
                Priority = essentialProperty?.Priority ?? 100,
                ReadOnly = essentialProperty?.ReadOnly ?? false,
                Visible = essentialProperty != null,
                VisibilityOverride = null
            });
        }

        cls.Groups.Clear();
        cls.Groups.Add(group);

        cls.Visible.Clear();
        cls.Visible.AddRange(essential.Select(property => property.Name));
        cls.ReadOnly.Clear();
        cls.ReadOnly.AddRange(essential.Where(property => property.ReadOnly).Select(property => property.Name));
        cls.DisplayNames.Clear();
        foreach (var property in essential)
            cls.DisplayNames[property.Name] = property.DisplayName;

        cls.QuickEditColumns.Clear();
    }

    /// <summary>
    /// Writes one non-headline "General" group with every column in order, visible only where it is
    /// in selected, at priority 0 with no display name or override. Visible mirrors that selection
    /// in column order and the other flat lists are emptied; Tabs are left as they are. With an
    /// empty selection, the result matches IsUnconfiguredOrLegacyHiddenSeed's second shape, so it
    /// is seeded again on the next call.
    /// </summary>
    private static void ApplyNativeDefaults(
        ClassSettings cls,
        IReadOnlyList<string> columns,
        HashSet<string> selected)
    {
        cls.Groups.Clear();
        cls.Groups.Add(new PaletteGroup
        {
            Id = "general",
            Title = "General",
            Order = 0,
            IsCollapsedByDefault = false,
            Properties = columns
                .Select((name, order) => new PaletteProperty
                {
                    Name = name,
                    Order = order,
                    Visible = selected.Contains(name),
                    VisibilityOverride = null
                })
                .ToList()
        });

        cls.Visible.Clear();
        cls.Visible.AddRange(columns.Where(selected.Contains));
        cls.ReadOnly.Clear();
        cls.DisplayNames.Clear();
        cls.QuickEditColumns.Clear();
    }

    // Recognises a class whose settings are exactly what the essential preset writes.
    internal static bool IsUntouchedEssentialSeed(ClassSettings cls)
    {
        if (cls.Groups.Count != 1 || cls.QuickEditColumns.Count != 0 ||
            ((cls.Tabs?.Count ?? 0) != 0)) return false;

        var group = cls.Groups[0];
        if (!string.Equals(group.Id, "general", System.StringComparison.OrdinalIgnoreCase) ||
            group.Title != "Essential" || group.Order != 0 ||
            group.IsCollapsedByDefault || !group.IsHeadline) return false;

        // The preset is recomputed from the row names rather than stored, so this check relies on
        // EssentialPropertyPreset.Resolve giving the same answer for the same names.
        var rowNames = group.Properties.Select(property => property.Name).ToList();
        // ApplyEssentialPresetForClass deduplicates its columns, so repeated row names mean the
        // class was edited.
        if (rowNames.Count != rowNames.Distinct(System.StringComparer.OrdinalIgnoreCase).Count()) return false;
        var essential = EssentialPropertyPreset.Resolve(rowNames);
        var expected = essential.ToDictionary(property => property.Name, System.StringComparer.OrdinalIgnoreCase);

        // Visible and ReadOnly are compared as sets, so their order does not matter.
        if (!cls.Visible.ToHashSet(System.StringComparer.OrdinalIgnoreCase)
                .SetEquals(expected.Keys) ||
            !cls.ReadOnly.ToHashSet(System.StringComparer.OrdinalIgnoreCase)
                .SetEquals(essential.Where(property => property.ReadOnly).Select(property => property.Name)) ||
            cls.DisplayNames.Count != expected.Count) return false;

        foreach (var property in essential)
            if (!cls.DisplayNames.TryGetValue(property.Name, out var displayName) ||
                displayName != property.DisplayName) return false;

        // Each row must sit at its own index and match the preset's values. Non-essential rows
        // must instead match the hidden defaults: priority 100, not read-only, no display name.
        for (int index = 0; index < group.Properties.Count; index++)
        {
            var row = group.Properties[index];
            expected.TryGetValue(row.Name, out var essentialProperty);
            if (row.Order != index ||
                row.VisibilityOverride.HasValue ||
                row.Visible != (essentialProperty != null) ||
                row.ReadOnly != (essentialProperty?.ReadOnly ?? false) ||
                row.Priority != (essentialProperty?.Priority ?? 100) ||
                row.DisplayName != essentialProperty?.DisplayName) return false;
        }
        return true;
    }

    private static void MigrateIncorrectBrowsableDefaults(ClassSettings cls, HashSet<string> nativeDefaults)
    {
        // Computed before anything is removed, because the fingerprint decides both the Visible
        // reset and whether overrides survive.
        bool wasFullInitializerSeed = FullCatalogueFingerprint.All(propertyName =>
            cls.Visible.Any(name => name.Equals(propertyName, System.StringComparison.OrdinalIgnoreCase)));

        // AcquisitionProperties is removed from every flat list, from the display names and,
        // further down, from every group's rows.
        cls.Visible.RemoveAll(name => name.Equals("AcquisitionProperties", System.StringComparison.OrdinalIgnoreCase));
        cls.ReadOnly.RemoveAll(name => name.Equals("AcquisitionProperties", System.StringComparison.OrdinalIgnoreCase));
        cls.QuickEditColumns.RemoveAll(name => name.Equals("AcquisitionProperties", System.StringComparison.OrdinalIgnoreCase));
        cls.DisplayNames.Remove("AcquisitionProperties");

        // A full-catalogue seed is replaced by the native selection.
        if (wasFullInitializerSeed)
        {
            cls.Visible.Clear();
            // Visible then follows the set's enumeration order, which is not the column order.
            cls.Visible.AddRange(nativeDefaults);
        }

        // Example: with native defaults {COG Y}, COG X and COG Z leave Visible, while COG Y stays
        // but moves to the end of the list.
        foreach (var remove in IncorrectBrowsableDefaults)
        {
            cls.Visible.RemoveAll(name => name.Equals(remove, System.StringComparison.OrdinalIgnoreCase));
            if (nativeDefaults.Contains(remove)) cls.Visible.Add(remove);
        }

        // Rows with an explicit override keep it, unless the row is a known incorrect default
        // or the class was a full-catalogue seed; all others take the native selection.
        foreach (var group in cls.Groups)
        {
            // Only groups directly under Groups are walked; groups inside Tabs are not touched.
            group.Properties.RemoveAll(property =>
                property.Name.Equals("AcquisitionProperties", System.StringComparison.OrdinalIgnoreCase));

            foreach (var property in group.Properties)
            {
                if (!wasFullInitializerSeed && !IncorrectBrowsableDefaults.Contains(property.Name) &&
                    property.VisibilityOverride.HasValue) continue;

                // Example: a COG X row with VisibilityOverride true, where the native defaults
                // lack COG X, ends up hidden, without an override, and out of Visible.
                bool visible = nativeDefaults.Contains(property.Name);
                property.Visible = visible;
                property.VisibilityOverride = null;

                // Keeps the flat Visible list in step with the row, also dropping case-variant
                // duplicates of the name.
                cls.Visible.RemoveAll(name => name.Equals(property.Name, System.StringComparison.OrdinalIgnoreCase));
                if (visible) cls.Visible.Add(property.Name);
            }
        }
    }

    /// <summary>
    /// Matches two shapes. One is an entry with nothing configured at all. The other is a single
    /// hidden "General" group, as a native seed with no selected columns leaves it, with all flat
    /// lists empty and no tabs. A group with no rows also passes. The Id is compared ignoring case,
    /// but the Title must match exactly.
    /// </summary>
    private static bool IsUnconfiguredOrLegacyHiddenSeed(ClassSettings cls)
    {
        if (cls.Groups.Count == 0)
        {
            return cls.Visible.Count == 0 &&
                   cls.ReadOnly.Count == 0 &&
                   cls.DisplayNames.Count == 0 &&
                   cls.QuickEditColumns.Count == 0 &&
                   ((cls.Tabs?.Count ?? 0) == 0);
        }

        if (cls.Groups.Count != 1 ||
            cls.Visible.Count != 0 ||
            cls.ReadOnly.Count != 0 ||
            cls.DisplayNames.Count != 0 ||
            cls.QuickEditColumns.Count != 0 ||
            ((cls.Tabs?.Count ?? 0) != 0)) return false;

        var group = cls.Groups[0];
        if (!string.Equals(group.Id, "general", System.StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(group.Title, "General", System.StringComparison.Ordinal) ||
            group.Order != 0 ||
            group.IsCollapsedByDefault ||
            group.IsHeadline) return false;

        // Every row hidden, without overrides or other customisation.
        for (int index = 0; index < group.Properties.Count; index++)
        {
            var property = group.Properties[index];
            if (property.Visible ||
                property.VisibilityOverride.HasValue ||
                property.ReadOnly ||
                property.Priority != 0 ||
                property.Order != index ||
                !string.IsNullOrWhiteSpace(property.DisplayName)) return false;
        }
        return true;
    }

    /// <summary>
    /// Behaves exactly like SeedDefaultGroupsForClass.
    /// </summary>
    public bool SeedDefaultTabsForClass(ClassScope scope, string className) =>
        SeedDefaultGroupsForClass(scope, className);
}

/// <summary>
/// Class names are matched ignoring case.
/// </summary>
public class ScopeConfig
{
    public Dictionary<string, ClassSettings> Classes { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An existing entry is returned as stored, even a null value; only a missing key gets a new
    /// ClassSettings.
    /// </summary>
    public ClassSettings GetOrAdd(string className)
    {
        if (!Classes.TryGetValue(className, out var cls)) { cls = new ClassSettings(); Classes[className] = cls; }
        return cls;
    }
}

public class ClassSettings
{
    /// <summary>
    /// This is 0 when never set, which SeedDefaultGroupsForClass treats as needing repair.
    /// </summary>
    public int NativeDefaultsVersion { get; set; }

    /// <summary>
    /// The seed checks treat null and empty alike, and any tab makes a class count as customised.
    /// </summary>
    public List<PaletteTab>? Tabs { get; set; }

    /// <summary>
    /// These are legacy flat lists; ResolvePalette folds a chain's Visible entries into a "general"
    /// group before the grouped rows are merged.
    /// </summary>
    public List<string> Visible { get; set; } = new();
    public List<string> ReadOnly { get; set; } = new();
    public Dictionary<string, string> DisplayNames { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    public List<string> QuickEditColumns { get; set; } = new();

    public List<PaletteGroup> Groups { get; set; } = new();
}

public class PaletteTab
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Order { get; set; }
    public List<PaletteGroup> Groups { get; set; } = new();
}

public class PaletteGroup
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Order { get; set; }
    public bool IsCollapsedByDefault { get; set; } = false;

    /// <summary>
    /// Headline groups sort above the others in the resolved palette.
    /// </summary>
    public bool IsHeadline { get; set; } = false;
    public List<PaletteProperty> Properties { get; set; } = new();
}

public class PaletteProperty
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Used only while VisibilityOverride is null; PaletteBuilder ORs it with the visibility
    /// already merged for the same row.
    /// </summary>
    public bool Visible { get; set; } = true;
    public string? DisplayName { get; set; }
    public int Order { get; set; }
    /// <summary>
    /// Sorted ahead of Order in Build, with lower values first.
    /// </summary>
    public int Priority { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>
    /// When set, this decides visibility outright during a merge, over both Visible and earlier
    /// classes.
    /// </summary>
    public bool? VisibilityOverride { get; set; }
}

public class ResolvedPalette
{
    public List<ResolvedPaletteGroup> Groups { get; } = new();
}

public class ResolvedPaletteGroup
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int Order { get; set; }
    public bool IsCollapsedByDefault { get; set; }
    public bool IsHeadline { get; set; }
    public List<ResolvedPaletteProperty> Properties { get; } = new();
}

public class ResolvedPaletteProperty
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Build emits only visible rows, so this is true for every resolved property.
    /// </summary>
    public bool Visible { get; set; } = true;
    public string? DisplayName { get; set; }
    public int Order { get; set; }
    public int Priority { get; set; }
    public bool ReadOnly { get; set; }
    /// <summary>
    /// The class whose groups last wrote the row, or the chain's first class for rows migrated from
    /// the flat lists.
    /// </summary>
    public string SourceClass { get; set; } = "";
}

/// <summary>
/// Accumulates groups keyed by Id, ignoring case, across MigrateFromLegacyVisible and MergeClass
/// calls, with later calls overriding earlier ones. Build then sorts and filters them into a
/// ResolvedPalette.
/// </summary>
internal sealed class PaletteBuilder
{
    internal sealed class MergedGroup
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public int Order { get; set; }
        public bool IsCollapsedByDefault;
        public bool IsHeadline;
        public readonly Dictionary<string, MergedProperty> Properties = new(System.StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class MergedProperty
    {
        public string Name { get; set; } = "";
        public bool Visible = true;
        public string? DisplayName { get; set; }
        public int Order { get; set; }
        public int Priority;
        public bool ReadOnly;
        public string SourceClass = "";
    }

    private readonly Dictionary<string, MergedGroup> _groups = new(System.StringComparer.OrdinalIgnoreCase);

    public void MergeClass(IEnumerable<PaletteGroup> groups, string className)
    {
        foreach (var grp in groups)
        {
            // Groups without an Id are dropped together with their rows, as are rows without a
            // name below.
            if (string.IsNullOrWhiteSpace(grp.Id)) continue;
            if (!_groups.TryGetValue(grp.Id, out var g))
            {
                g = new MergedGroup { Id = grp.Id };
                _groups[grp.Id] = g;
            }

            // A blank title keeps the earlier one, while Order and IsCollapsedByDefault always
            // take the latest class's values.
            g.Title = string.IsNullOrWhiteSpace(grp.Title) ? g.Title : grp.Title;
            g.Order = grp.Order;
            g.IsCollapsedByDefault = grp.IsCollapsedByDefault;
            if (grp.IsHeadline)
            {
                // Once any merged group asks for headline, it stays headline; a headline
                // contribution is never collapsed.
                g.IsHeadline = true;
                g.IsCollapsedByDefault = false;
            }

            foreach (var prop in grp.Properties)
            {
                if (string.IsNullOrWhiteSpace(prop.Name)) continue;
                // Example: a row made visible by the legacy migration stays visible when a later
                // class marks it Visible false without an override; only VisibilityOverride false
                // hides it.
                bool visible = prop.VisibilityOverride.HasValue
                    ? prop.VisibilityOverride.Value
                    : (prop.Visible || (g.Properties.TryGetValue(prop.Name, out var prev) && prev.Visible));

                // Every other field, including SourceClass, comes from the latest class alone.
                g.Properties[prop.Name] = new MergedProperty
                {
                    Name = prop.Name,
                    Visible = visible,
                    DisplayName = prop.DisplayName,
                    Order = prop.Order,
                    Priority = prop.Priority,
                    ReadOnly = prop.ReadOnly,
                    SourceClass = className
                };
            }
        }
    }

    public void MigrateFromLegacyVisible(ResolvedClassSettings flat, string leafClass)
    {
        if (flat.Visible.Count == 0) return;
        // This replaces any "general" group built so far, so it has to run before MergeClass.
        var g = new MergedGroup { Id = "general", Title = "General", Order = 0, IsCollapsedByDefault = false };
        int i = 0;
        // Rows take the set's enumeration order, and all are visible at priority 0.
        foreach (var name in flat.Visible)
        {
            string? displayName = flat.DisplayNames.TryGetValue(name, out var dn) ? dn : null;
            bool ro = flat.ReadOnly.Contains(name);
            g.Properties[name] = new MergedProperty
            {
                Name = name,
                Visible = true,
                DisplayName = displayName,
                Order = i++,
                Priority = 0,
                ReadOnly = ro,
                SourceClass = leafClass
            };
        }
        _groups[g.Id] = g;
    }

    // IsHeadline is the primary sort key (headline groups sort above every other group
    // regardless of their Order), then Order, then Title.
    public ResolvedPalette Build()
    {
        var resolved = new ResolvedPalette();
        foreach (var g in _groups.Values
                     .OrderByDescending(g => g.IsHeadline)
                     .ThenBy(g => g.Order)
                     .ThenBy(g => g.Title, System.StringComparer.OrdinalIgnoreCase))
        {
            // Example: rows at priority 0 come before rows at 100, then sort by Order, then by
            // name. A group with no visible row is dropped entirely.
            var props = g.Properties.Values
                .Where(p => p.Visible)
                .OrderBy(p => p.Priority)
                .ThenBy(p => p.Order)
                .ThenBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (props.Count == 0) continue;

            var rg = new ResolvedPaletteGroup
            {
                Id = g.Id,
                Title = string.IsNullOrWhiteSpace(g.Title) ? g.Id : g.Title,
                Order = g.Order,
                IsCollapsedByDefault = g.IsCollapsedByDefault,
                IsHeadline = g.IsHeadline
            };
            foreach (var p in props)
            {
                rg.Properties.Add(new ResolvedPaletteProperty
                {
                    Name = p.Name,
                    Visible = true,
                    DisplayName = p.DisplayName,
                    Order = p.Order,
                    Priority = p.Priority,
                    ReadOnly = p.ReadOnly,
                    SourceClass = p.SourceClass
                });
            }
            resolved.Groups.Add(rg);
        }
        return resolved;
    }
}

/// <summary>
/// The flattened union of per-column settings for a class chain; a chain with visible
/// columns is folded into a single "General" group (PaletteBuilder.MigrateFromLegacyVisible).
/// </summary>
public class ResolvedClassSettings
{
    public HashSet<string> Visible { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ReadOnly { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DisplayNames { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the sets above, this list keeps first-seen order and matches names case-sensitively.
    /// </summary>
    public List<string> QuickEditColumns { get; } = new();
}
