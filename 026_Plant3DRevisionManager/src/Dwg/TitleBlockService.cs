/*
 * Reads and writes revision-history rows held in title-block attributes on the paper-space layouts
 * of an AutoCAD drawing. FindBlocks walks each paper-space layout and yields the block references
 * whose effective name matches a configured profile. ReadVisibleRows turns a match into slot →
 * field id → text maps. FindDrift compares those maps with stored snapshots,
 * ImportFirstMappedBlock parses them into revision records, and HasVisibleRevisionData tests them.
 * Sync writes revision values into the attributes and rebuilds data.Snapshots, which later
 * FindDrift calls compare against. Every object is opened through the caller's transaction, and
 * Sync upgrades attributes to write, so its changes persist only if the caller commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DRevisionManager.Core;

namespace Plant3DRevisionManager.Dwg;

public static class TitleBlockService
{
    /// <summary>
    /// Returns null unless the object is a block reference directly owned by a paper-space layout
    /// record, so blocks in model space or nested in other definitions are rejected; otherwise it
    /// returns the effective name and the distinct attribute tags, sorted case-insensitively.
    /// </summary>
    public static SelectedTitleBlock? ReadSelected(Transaction transaction, ObjectId objectId)
    {
        if (transaction.GetObject(objectId, OpenMode.ForRead) is not BlockReference block)
        {
            return null;
        }

        if (transaction.GetObject(block.OwnerId, OpenMode.ForRead) is not BlockTableRecord owner
            || !owner.IsLayout)
        {
            return null;
        }

        if (transaction.GetObject(owner.LayoutId, OpenMode.ForRead) is not Layout layout
            || layout.ModelType)
        {
            return null;
        }

        return new SelectedTitleBlock(
            EffectiveName(block, transaction),
            Attributes(block, transaction).Keys.OrderBy(tag => tag, StringComparer.CurrentCultureIgnoreCase).ToList());
    }

    /// <summary>
    /// Only blocks that already have a snapshot are checked, so blocks added since the last Sync
    /// produce no drift; the comparison ignores leading and trailing whitespace.
    /// </summary>
    public static IReadOnlyList<RevisionDrift> FindDrift(
        Database database,
        Transaction transaction,
        RevisionProjectConfig config,
        RevisionDocumentData data)
    {
        var result = new List<RevisionDrift>();
        // ToDictionary throws if two snapshots share a key that differs only in case; Sync groups
        // by key before saving, so its own output never has such duplicates.
        var snapshots = data.Snapshots.ToDictionary(snapshot => snapshot.Key, StringComparer.OrdinalIgnoreCase);
        foreach (BlockMatch match in FindBlocks(database, transaction, config))
        {
            if (!snapshots.TryGetValue(match.Key, out RevisionBlockSnapshot? snapshot))
            {
                continue;
            }

            Dictionary<int, Dictionary<string, string>> visible = ReadVisibleRows(match, transaction, config);
            foreach (var (slot, values) in snapshot.Rows)
            {
                // If the profile no longer has this slot, current is null and every actual value
                // becomes "", for example a stored code "B" in slot 3 with only slots 1–2
                // configured is reported as drift from "B" to "".
                visible.TryGetValue(slot, out Dictionary<string, string>? current);
                foreach (var (fieldId, expected) in values)
                {
                    string actual = current?.FirstOrDefault(pair => string.Equals(pair.Key, fieldId, StringComparison.OrdinalIgnoreCase)).Value ?? "";
                    if (SameVisible(expected, actual))
                    {
                        continue;
                    }

                    // When the field has been removed from the configuration, the raw field id is
                    // used as the label.
                    string label = config.Fields.FirstOrDefault(field => string.Equals(field.Id, fieldId, StringComparison.OrdinalIgnoreCase))?.Label ?? fieldId;
                    result.Add(new RevisionDrift(match.Key, match.LayoutName, slot, label, expected, actual));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Only the first matched block is read, and only newly created records are counted; records
    /// whose code already exists are updated in place without being counted.
    /// </summary>
    public static int ImportFirstMappedBlock(
        Database database,
        Transaction transaction,
        RevisionProjectConfig config,
        RevisionDocumentData data,
        out IReadOnlyList<string> errors)
    {
        var problems = new List<string>();
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // "First" follows block-table and entity enumeration order, not any layout order the user
        // sees.
        BlockMatch? match = FindBlocks(database, transaction, config).FirstOrDefault();
        if (match is null)
        {
            errors = ["No configured title block was found in paper space."];
            return 0;
        }

        Dictionary<int, Dictionary<string, string>> rows = ReadVisibleRows(match, transaction, config);
        var imported = 0;
        // Rows are taken in ascending slot order, so with a repeated code the lower slot is
        // imported and the higher one is reported.
        foreach (var (slot, row) in rows.OrderBy(pair => pair.Key))
        {
            string code = ValueFor(row, "revision-code").Trim();
            if (string.IsNullOrEmpty(code))
            {
                continue;
            }
            // The code is recorded before parsing, so an unparseable code still causes later rows
            // with the same code to be reported as duplicates.
            if (!codes.Add(code))
            {
                problems.Add($"Row {slot}: revision '{code}' appears more than once.");
                continue;
            }
            if (!RevisionNumbering.TryParse(code, config.NumberingScheme, out int sequence))
            {
                problems.Add($"Row {slot}: revision '{code}' does not match the configured numbering system.");
                continue;
            }

            RevisionRecord? existing = data.Revisions.FirstOrDefault(item => string.Equals(item.RevisionCode, code, StringComparison.OrdinalIgnoreCase));
            var created = existing is null;
            // A new record takes its sequence from the parsed code; an existing record keeps its
            // own sequence.
            existing ??= new RevisionRecord { Sequence = sequence, RevisionCode = code };
            var valid = true;
            foreach (RevisionFieldDefinition field in config.Fields.Where(field => !field.IsSystem))
            {
                string raw = ValueFor(row, field.Id);
                if (!RevisionValueFormatter.TryNormalizeImported(field, raw, out string normalized))
                {
                    problems.Add($"Row {slot}, {field.Label}: '{raw}' could not be interpreted as {field.Type}.");
                    valid = false;
                    continue;
                }
                if (field.Required && string.IsNullOrWhiteSpace(normalized))
                {
                    problems.Add($"Row {slot}, {field.Label}: a value is required.");
                    valid = false;
                    continue;
                }
                if (normalized.Length > field.MaxLength)
                {
                    problems.Add($"Row {slot}, {field.Label}: the value exceeds the configured maximum of {field.MaxLength} characters.");
                    valid = false;
                    continue;
                }
                existing.SetValue(field.Id, normalized);
            }
            // A row with any failing field is neither timestamped nor added to the revisions.
            if (!valid)
            {
                continue;
            }
            existing.ModifiedUtc = DateTime.UtcNow;
            if (created)
            {
                data.Revisions.Add(existing);
                imported++;
            }
        }
        // Recomputed from the whole revision list, even when nothing was imported.
        data.NextSequence = RevisionNumbering.GetNextSequence(data.Revisions);
        errors = problems;
        return imported;
    }

    public static RevisionSyncResult Sync(
        Database database,
        Transaction transaction,
        RevisionProjectConfig config,
        RevisionDocumentData data)
    {
        var result = new RevisionSyncResult();
        // Duplicate keys collapse to the last snapshot; snapshots of blocks that are no longer
        // found stay in the list.
        Dictionary<string, RevisionBlockSnapshot> snapshots = data.Snapshots
            .GroupBy(snapshot => snapshot.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        foreach (BlockMatch match in FindBlocks(database, transaction, config))
        {
            result.BlocksMatched++;
            var snapshot = new RevisionBlockSnapshot
            {
                Key = match.Key,
                LayoutName = match.LayoutName,
                BlockHandle = match.Block.Handle.ToString(),
                ProfileId = match.Profile.Id
            };
            Dictionary<string, AttributeReference> attributes = Attributes(match.Block, transaction);
            List<RevisionRowMapping> rows = match.Profile.Rows.OrderBy(row => row.Slot).ToList();
            // Asks the planner for up to rows.Count revisions ordered to fit the ascending slots
            // under the profile's newest-revision placement.
            IReadOnlyList<RevisionRecord> slotRevisions = RevisionSlotPlanner.SelectForAscendingSlots(
                data.Revisions,
                rows.Count,
                match.Profile.NewestRevisionPlacement);
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                RevisionRowMapping mapping = rows[rowIndex];
                // Rows past the selected revisions get a null revision and empty text, which
                // clears them; for example, 5 rows and 3 revisions leave indexes 3 and 4 blank.
                RevisionRecord? revision = rowIndex < slotRevisions.Count ? slotRevisions[rowIndex] : null;
                var snapshotValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (RevisionFieldDefinition field in config.Fields)
                {
                    string tag = mapping.TagFor(field.Id).Trim();
                    if (string.IsNullOrEmpty(tag))
                    {
                        // Unmapped fields are left out of the snapshot, so FindDrift never checks
                        // them.
                        result.MissingMappings.Add($"{match.Profile.EffectiveBlockName}, row {mapping.Slot}: {field.Label} is not mapped.");
                        continue;
                    }
                    string text = revision is null ? "" : RevisionValueFormatter.ForAttribute(field, revision.GetValue(field.Id));
                    if (!attributes.TryGetValue(tag, out AttributeReference? attribute))
                    {
                        result.MissingMappings.Add($"{match.LayoutName}/{match.Profile.EffectiveBlockName}: attribute {tag} was not found.");
                        continue;
                    }
                    // Values are stored only for attributes that exist, so the snapshot records
                    // exactly what was written.
                    snapshotValues[field.Id] = text;
                    // The exact ordinal comparison rewrites whitespace-only differences, and
                    // UpgradeOpen is called only when the text changes, so unchanged attributes
                    // stay open for read.
                    if (!string.Equals(attribute.TextString ?? "", text, StringComparison.Ordinal))
                    {
                        attribute.UpgradeOpen();
                        attribute.TextString = text;
                        result.AttributesUpdated++;
                    }
                }
                // Snapshot rows are keyed by slot number, not row index, matching ReadVisibleRows.
                snapshot.Rows[mapping.Slot] = snapshotValues;
            }
            snapshots[match.Key] = snapshot;
        }
        data.Snapshots = snapshots.Values.ToList();
        return result;
    }

    /// <summary>
    /// Checks only the first matched block, returning true if any row has a non-blank revision-code
    /// value.
    /// </summary>
    public static bool HasVisibleRevisionData(
        Database database,
        Transaction transaction,
        RevisionProjectConfig config)
    {
        BlockMatch? match = FindBlocks(database, transaction, config).FirstOrDefault();
        if (match is null)
        {
            return false;
        }

        return ReadVisibleRows(match, transaction, config).Values.Any(row => !string.IsNullOrWhiteSpace(ValueFor(row, "revision-code")));
    }

    /// <summary>
    /// Key is "layout name|handle", which identifies a block for snapshots across calls.
    /// </summary>
    private sealed record BlockMatch(BlockReference Block, TitleBlockProfile Profile, string LayoutName, string Key);

    /// <summary>
    /// Every profile row gets an entry for every configured field, with "" where the tag is blank
    /// or the attribute is missing; if two rows share a slot, the later one overwrites the earlier.
    /// </summary>
    private static Dictionary<int, Dictionary<string, string>> ReadVisibleRows(BlockMatch match, Transaction transaction, RevisionProjectConfig config)
    {
        Dictionary<string, AttributeReference> attributes = Attributes(match.Block, transaction);
        var result = new Dictionary<int, Dictionary<string, string>>();
        foreach (RevisionRowMapping mapping in match.Profile.Rows)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (RevisionFieldDefinition field in config.Fields)
            {
                string tag = mapping.TagFor(field.Id);
                values[field.Id] = string.IsNullOrWhiteSpace(tag) || !attributes.TryGetValue(tag, out AttributeReference? attribute)
                    ? ""
                    : attribute.TextString ?? "";
            }
            result[mapping.Slot] = values;
        }
        return result;
    }

    private static IEnumerable<BlockMatch> FindBlocks(Database database, Transaction transaction, RevisionProjectConfig config)
    {
        // Profiles without a block name or without rows are dropped, so they never match any
        // block.
        var profiles = config.Profiles
            .Where(profile => !string.IsNullOrWhiteSpace(profile.EffectiveBlockName) && profile.Rows.Count > 0)
            .ToList();
        if (profiles.Count == 0)
        {
            yield break;
        }

        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId recordId in blockTable)
        {
            if (transaction.GetObject(recordId, OpenMode.ForRead) is not BlockTableRecord owner || !owner.IsLayout)
            {
                continue;
            }

            if (transaction.GetObject(owner.LayoutId, OpenMode.ForRead) is not Layout layout || layout.ModelType)
            {
                continue;
            }

            foreach (ObjectId objectId in owner)
            {
                // Null and erased entries are skipped before opening, and non-block entities fall
                // out through the type test.
                if (objectId.IsNull || objectId.IsErased || transaction.GetObject(objectId, OpenMode.ForRead) is not BlockReference block)
                {
                    continue;
                }

                string name = EffectiveName(block, transaction);
                // If several profiles share a block name, the first one in configuration order is
                // used.
                TitleBlockProfile? profile = profiles.FirstOrDefault(candidate => string.Equals(candidate.EffectiveBlockName, name, StringComparison.OrdinalIgnoreCase));
                if (profile is null)
                {
                    continue;
                }

                string handle = block.Handle.ToString();
                // For example, layout "A1" with handle "2F3" yields key "A1|2F3".
                yield return new BlockMatch(block, profile, layout.LayoutName, $"{layout.LayoutName}|{handle}");
            }
        }
    }

    /// <summary>
    /// Tags are matched case-insensitively, and a repeated tag overwrites the earlier attribute, so
    /// only the last one is reachable.
    /// </summary>
    private static Dictionary<string, AttributeReference> Attributes(BlockReference block, Transaction transaction)
    {
        var output = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId attributeId in block.AttributeCollection)
        {
            if (attributeId.IsNull || attributeId.IsErased)
            {
                continue;
            }
            if (transaction.GetObject(attributeId, OpenMode.ForRead) is not AttributeReference attribute || string.IsNullOrWhiteSpace(attribute.Tag))
            {
                continue;
            }
            output[attribute.Tag] = attribute;
        }
        return output;
    }

    private static string EffectiveName(BlockReference block, Transaction transaction)
    {
        // Dynamic block references point at anonymous records; using DynamicBlockTableRecord
        // returns the defining block's name, so profile names still match.
        ObjectId recordId = block.DynamicBlockTableRecord.IsNull ? block.BlockTableRecord : block.DynamicBlockTableRecord;
        return transaction.GetObject(recordId, OpenMode.ForRead) is BlockTableRecord record
            ? record.Name ?? ""
            : block.Name ?? "";
    }

    /// <summary>
    /// Linear case-insensitive lookup that returns "" when the field id is absent.
    /// </summary>
    private static string ValueFor(IReadOnlyDictionary<string, string> values, string fieldId)
        => values.FirstOrDefault(pair => string.Equals(pair.Key, fieldId, StringComparison.OrdinalIgnoreCase)).Value ?? "";

    /// <summary>
    /// Null is treated as "" and both sides are trimmed before an exact ordinal comparison.
    /// </summary>
    private static bool SameVisible(string left, string right)
        => string.Equals(left?.Trim() ?? "", right?.Trim() ?? "", StringComparison.Ordinal);
}
