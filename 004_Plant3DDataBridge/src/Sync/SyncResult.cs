/*
 * Collects the counters, name sets and messages of one sync run and turns them into an indented
 * text report. The sync code fills the public properties as it works, and Format reads them once
 * at the end without changing them. The class-count dictionaries and the read-only set compare
 * names case-insensitively, so "Pipe" and "PIPE" share one entry. Most report lines appear only
 * when their counter or collection is non-empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Plant3DDataBridge.Sync
{
    /// <summary>
    /// Summary of one sync run.
    /// </summary>
    public class SyncResult
    {
        internal ConditionRegex RegexEvaluator { get; } = new ConditionRegex();

        /// <summary>Rows dropped by the class filter (name → hit count).</summary>
        public Dictionary<string, int> FilteredClassCounts { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Rows that passed the class filter (name → hit count).</summary>
        public Dictionary<string, int> MatchedClassCounts { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Properties that were not written because they are read-only.</summary>
        public HashSet<string> ReadOnlyProperties { get; } = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Acquired properties that must be overridden manually.</summary>
        public HashSet<AcquiredBlock> AcquiredBlocks { get; } = new();

        /// <summary>
        /// In preview mode these are the writes that would happen.
        /// </summary>
        public List<PlannedChange> PlannedChanges { get; } = new();

        /// <summary>Objects touched by the sync.</summary>
        public int Updated { get; set; }

        public int ObjectsScanned { get; set; }
        public int Plant3DObjectsFound { get; set; }
        public int RelatedRowsProcessed { get; set; }
        public int SkippedNonGraphicalRows { get; set; }
        public int FilteredByClass { get; set; }
        public int NoMatchInExternal { get; set; }
        public int LookupValueMissing { get; set; }
        public int SkippedReadOnly { get; set; }
        public int SkippedAcquired { get; set; }
        public int SkippedEmptyValues { get; set; }
        public int DisabledConfigs { get; set; }

        public List<string> Warnings { get; } = new();
        public List<string> Errors { get; } = new();

        public string Format()
        {
            var sb = new StringBuilder();
            // The preview line comes first and appears only when planned writes were recorded. In
            // a run with no planned changes the list is empty and the line is left out.
            if (PlannedChanges.Count > 0)
                sb.AppendLine($"  Planned changes (preview, nothing written): {PlannedChanges.Count}");
            // These three totals are always printed, even when zero, so every report has at least
            // these lines.
            sb.AppendLine($"  Updated:            {Updated}");
            sb.AppendLine($"  Objects scanned:    {ObjectsScanned}");
            sb.AppendLine($"  Plant 3D objects:   {Plant3DObjectsFound}");
            // Each skip counter below adds its line only when positive. A run with no skips
            // therefore shows only the totals, the class sections and any messages.
            if (SkippedNonGraphicalRows > 0)
                sb.AppendLine($"  Non-graphical parents skipped (no open drawing object): {SkippedNonGraphicalRows}");
            if (FilteredByClass > 0)
                sb.AppendLine($"  Skipped by class filter: {FilteredByClass}");
            if (LookupValueMissing > 0)
                sb.AppendLine($"  Skipped (lookup value empty): {LookupValueMissing}");
            if (NoMatchInExternal > 0)
                sb.AppendLine($"  No match in external db: {NoMatchInExternal}");
            if (SkippedReadOnly > 0)
                sb.AppendLine($"  Skipped read-only writes: {SkippedReadOnly}");
            if (SkippedAcquired > 0)
                sb.AppendLine($"  Skipped acquired-property writes: {SkippedAcquired}");
            if (SkippedEmptyValues > 0)
                sb.AppendLine($"  Skipped empty source values: {SkippedEmptyValues}");
            if (DisabledConfigs > 0)
                sb.AppendLine($"  Disabled configurations skipped: {DisabledConfigs}");
            if (ReadOnlyProperties.Count > 0)
                sb.AppendLine($"  Read-only properties (not written): {string.Join(", ", ReadOnlyProperties)}");
            if (AcquiredBlocks.Count > 0)
            {
                sb.AppendLine("  --- Acquired properties (must be overridden manually) ---");
                // Sorts by class name and then by property name. For example, Pipe.Size prints
                // before Pipe.Spec, which prints before Valve.Size.
                foreach (var b in Enumerable.ThenBy<AcquiredBlock, string>(Enumerable.OrderBy<AcquiredBlock, string>(AcquiredBlocks, b => b.ClassName), b => b.PropertyName))
                    sb.AppendLine($"    [{b.ConfigName}]  {b.ClassName}.{b.PropertyName}");
            }
            if (FilteredClassCounts.Count > 0)
            {
                sb.AppendLine("  --- Classes excluded by filter (add these to your Data Source if you want them) ---");
                // Classes with the most hits come first, so Valve: 12 prints above Pipe: 3. Ties
                // keep the dictionary's enumeration order, which is not guaranteed.
                foreach (var (name, count) in FilteredClassCounts.OrderByDescending(p => p.Value))
                    sb.AppendLine($"    {name}: {count}");
            }
            if (MatchedClassCounts.Count > 0)
            {
                sb.AppendLine("  --- Classes that passed the filter ---");
                foreach (var (name, count) in MatchedClassCounts.OrderByDescending(p => p.Value))
                    sb.AppendLine($"    {name}: {count}");
            }
            // Warnings and then errors come last, in the order they were added, each with its own
            // prefix.
            foreach (var w in Warnings)
                sb.AppendLine($"  WARN: {w}");
            foreach (var e in Errors)
                sb.AppendLine($"  ERROR: {e}");
            // Every line ends with a newline because AppendLine is used throughout. Empty
            // collections contribute nothing.
            return sb.ToString();
        }
    }
}
