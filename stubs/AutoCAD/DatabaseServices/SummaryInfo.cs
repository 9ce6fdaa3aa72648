// Stand-in for the CAD host's API: the drawing properties (summary info) of a database, saved with
// the drawing as "SummaryInfo.<name>" and "SummaryInfo.Custom.<key>" variables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Holds drawing properties as text. From reads keys that start with "SummaryInfo." from a
    /// property dictionary and puts keys under "SummaryInfo.Custom." into the custom table, whose
    /// names ignore case. To removes all such keys before it writes the current values back. The
    /// builder copies an info into tables of its own, and ToDatabaseSummaryInfo returns a fresh
    /// copy, so later edits to the builder don't reach an info already built.
    /// </summary>
    public class DatabaseSummaryInfo
    {
        private const string Prefix = "SummaryInfo.";
        private const string CustomPrefix = Prefix + "Custom.";

        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Hashtable Custom = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public string Title => Value(nameof(Title));
        public string Subject => Value(nameof(Subject));
        public string Author => Value(nameof(Author));
        public string Keywords => Value(nameof(Keywords));
        public string Comments => Value(nameof(Comments));
        public string LastSavedBy => Value(nameof(LastSavedBy));
        public string RevisionNumber => Value(nameof(RevisionNumber));
        public string HyperlinkBase => Value(nameof(HyperlinkBase));
        /// <summary>Custom properties: name to text, names compared without case.</summary>
        public IDictionary CustomPropertyTable => (Hashtable)Custom.Clone();

        private string Value(string name) => Values.TryGetValue(name, out var v) ? v : "";

        internal static DatabaseSummaryInfo From(Dictionary<string, object?> props)
        {
            var info = new DatabaseSummaryInfo();
            foreach (var kv in props.Where(kv => kv.Key.StartsWith(Prefix, StringComparison.Ordinal)))
            {
                if (kv.Key.StartsWith(CustomPrefix, StringComparison.Ordinal)) info.Custom[kv.Key.Substring(CustomPrefix.Length)] = Convert.ToString(kv.Value) ?? "";
                else info.Values[kv.Key.Substring(Prefix.Length)] = Convert.ToString(kv.Value) ?? "";
            }
            return info;
        }

        internal void To(Dictionary<string, object?> props)
        {
            foreach (var key in props.Keys.Where(k => k.StartsWith(Prefix, StringComparison.Ordinal)).ToList()) props.Remove(key);
            foreach (var kv in Values) props[Prefix + kv.Key] = kv.Value;
            foreach (DictionaryEntry entry in Custom) props[CustomPrefix + entry.Key] = Convert.ToString(entry.Value) ?? "";
        }

    }

    public class DatabaseSummaryInfoBuilder
    {
        private readonly DatabaseSummaryInfo _info = new DatabaseSummaryInfo();

        public DatabaseSummaryInfoBuilder() { }
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            foreach (var kv in info.Values) _info.Values[kv.Key] = kv.Value;
            foreach (DictionaryEntry entry in info.Custom) _info.Custom[entry.Key] = entry.Value;
        }

        public string Title { get => Get(nameof(Title)); set => _info.Values[nameof(Title)] = value ?? ""; }
        public string Subject { get => Get(nameof(Subject)); set => _info.Values[nameof(Subject)] = value ?? ""; }
        public string Author { get => Get(nameof(Author)); set => _info.Values[nameof(Author)] = value ?? ""; }
        public string Keywords { get => Get(nameof(Keywords)); set => _info.Values[nameof(Keywords)] = value ?? ""; }
        public string Comments { get => Get(nameof(Comments)); set => _info.Values[nameof(Comments)] = value ?? ""; }
        public string LastSavedBy { get => Get(nameof(LastSavedBy)); set => _info.Values[nameof(LastSavedBy)] = value ?? ""; }
        public string RevisionNumber { get => Get(nameof(RevisionNumber)); set => _info.Values[nameof(RevisionNumber)] = value ?? ""; }
        public string HyperlinkBase { get => Get(nameof(HyperlinkBase)); set => _info.Values[nameof(HyperlinkBase)] = value ?? ""; }
        /// <summary>The builder's own custom-property table: edits to it go into the built info.</summary>
        public IDictionary CustomPropertyTable => _info.Custom;

        public DatabaseSummaryInfo ToDatabaseSummaryInfo()
        {
            var copy = new DatabaseSummaryInfo();
            foreach (var kv in _info.Values) copy.Values[kv.Key] = kv.Value;
            foreach (DictionaryEntry entry in _info.Custom) copy.Custom[entry.Key] = entry.Value;
            return copy;
        }

        private string Get(string name) => _info.Values.TryGetValue(name, out var v) ? v : "";
    }
}
