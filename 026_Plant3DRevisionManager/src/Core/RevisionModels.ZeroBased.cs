/*
 * Plain data types for the revision feature. They cover per-drawing stored history made of
 * revision records, and configuration profiles whose row mappings tie a field to an attribute tag
 * and to the row slots it fills. They also include a signature that recognises a block by required
 * attribute values, and result types for drift checks and synchronisation. Only BlockSignature,
 * TitleBlockRowMapping and TitleBlockProfile compute anything. The other members are settable
 * properties with defaults, so a new object starts with empty strings and lists rather than nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DRevisionManager.Core
{
    public enum RevisionNumberingScheme
    {
        Decimal,
        Alphabetic
    }

    public sealed class RevisionRecord
    {
        public int Sequence { get; set; }
        public string RevisionCode { get; set; } = "";
        public string Number { get; set; } = "";
        /// <summary>
        /// Date defaults to local time at construction and UpdatedUtc to UTC time, so both are set
        /// even when never assigned.
        /// </summary>
        public DateTimeOffset Date { get; set; } = DateTimeOffset.Now;
        public string By { get; set; } = "";
        public string Description { get; set; } = "";
        public string Rev { get; set; } = "";
        public string Sheet { get; set; } = "";
        public string PlotSize { get; set; } = "";
        public string Note { get; set; } = "";
        public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
    }

    public sealed class TitleBlockRowMapping
    {
        public string FieldId { get; set; } = "";
        public string FieldLabel { get; set; } = "";
        public string AttributeTag { get; set; } = "";
        /// <summary>
        /// The default slots 1 to 5 match the template's default MaxRows of 5, so a new mapping
        /// fills every row until slots are narrowed.
        /// </summary>
        public HashSet<int> Slots { get; set; } = new HashSet<int> { 1, 2, 3, 4, 5 };

        public bool AppliesTo(int slot) => Slots.Contains(slot);
    }

    public sealed class BlockSignatureAttribute
    {
        public string Tag { get; set; } = "";
        /// <summary>
        /// Values are compared ignoring case, so "rev" and "REV" count as the same required value.
        /// </summary>
        public HashSet<string> RequiredValues { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class BlockSignature
    {
        public List<BlockSignatureAttribute> Attributes { get; set; } = new List<BlockSignatureAttribute>();

        public bool HasRequirements
        {
            // True only when at least one attribute lists a required value; a signature made only
            // of tags with empty value sets constrains nothing.
            get { return Attributes.Any(attribute => attribute.RequiredValues.Count > 0); }
        }

        public bool Matches(IReadOnlyDictionary<string, string> attributes)
        {
            // Attributes with no required values are skipped. For the rest, the tag must be found
            // using the dictionary's own comparer, and its trimmed value must be in the set,
            // ignoring case. For example, required {"A1"} matches the value " a1 ". A signature
            // with an empty list matches any block.
            return Attributes.All(required =>
                required.RequiredValues.Count == 0 ||
                (attributes.TryGetValue(required.Tag, out var value) &&
                 required.RequiredValues.Contains((value ?? "").Trim())));
        }
    }

    public sealed class RevisionTitleBlockTemplate
    {
        public string Name { get; set; } = "";
        public int MaxRows { get; set; } = 5;
        public List<TitleBlockRowMapping> Rows { get; set; } = new List<TitleBlockRowMapping>();
    }

    public sealed class TitleBlockProfile
    {
        /// <summary>
        /// Each new profile gets its own GUID written as 32 hex digits without dashes.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Key { get; set; } = "";
        public string Source { get; set; } = "";
        public string? SelectedBlockName { get; set; }
        public string? SelectedBlockDwg { get; set; }
        public SelectedTitleBlock? SelectedReference { get; set; }
        public string? BasedOnBuiltInTemplate { get; set; }
        public BlockSignature? DetectionSignature { get; set; }
        public List<TitleBlockRowMapping> Rows { get; set; } = new List<TitleBlockRowMapping>();

        /// <summary>
        /// SelectedBlockName wins whenever it is not null, even if it is empty; otherwise Key is
        /// used.
        /// </summary>
        public string EffectiveBlockName => SelectedBlockName ?? Key ?? "";
    }

    public sealed class RevisionDocumentData
    {
        /// <summary>The convention used when this drawing's stored history must be written back into a title block.</summary>
        public RevisionNumberingScheme? NumberingScheme { get; set; }
        public int Schema { get; set; } = 2;
        /// <summary>
        /// Defaults to 1 for a drawing with no history; the commands recompute it from the records
        /// after an add.
        /// </summary>
        public int NextSequence { get; set; } = 1;
        public List<RevisionRecord> Revisions { get; set; } = new List<RevisionRecord>();
    }

    public sealed class RevisionProjectConfig
    {
        public int Schema { get; set; } = 2;
        public RevisionNumberingScheme NumberingScheme { get; set; } = RevisionNumberingScheme.Decimal;
        public int RevisionsPerPage { get; set; } = 5;
        public int MaximumDisplayedRevisions { get; set; } = 10;
        public List<TitleBlockProfile> Profiles { get; set; } = new List<TitleBlockProfile>();
    }

    public sealed class SelectedTitleBlock
    {
        public string EffectiveBlockName { get; set; } = "";
        public string SelectedBlockDwg { get; set; } = "";
        public BlockSignature Signature { get; set; } = new BlockSignature();
        public List<KeyValuePair<string, string>> Attributes { get; set; } = new List<KeyValuePair<string, string>>();
    }

    public sealed class RevisionDrift
    {
        public string BlockKey { get; set; } = "";
        public string LayoutName { get; set; } = "";
        public string RevisionCode { get; set; } = "";
        public int Slot { get; set; }
        public string FieldLabel { get; set; } = "";
        public string StoredValue { get; set; } = "";
        public string CurrentValue { get; set; } = "";
    }

    public sealed class RevisionSyncResult
    {
        public int LayoutsScanned { get; set; }
        public int BlocksMatched { get; set; }
        public int AttributesUpdated { get; set; }
        public List<string> MissingMappings { get; set; } = new List<string>();
    }
}
