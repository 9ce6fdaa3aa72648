/*
 * Decides whether a P&ID object and a 3D piping object are the same item, either by equal tags or
 * by rebuilding one side's tag from the other side's property values through a tag format string.
 * Format strings are split into literal and placeholder tokens by one shared regex, and the
 * results are cached in a static dictionary guarded by a lock. Property maps parsed from mapping
 * XML translate field names between the two sides through the P&ID object's MappedProperties.
 * Index gathers likely candidates for a source object in three passes: exact tag, target formats
 * rendered from the source, and the source's format rendered from each target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Plant3DToolkit.Matching
{
    /// <summary>
    /// All members are static; the parsed-format cache is the only shared mutable state.
    /// </summary>
    public static class AutomaticMatching
    {
        /// <summary>
        /// Accepts two placeholder syntaxes. The first is {Name,Format,Width}, where only the width
        /// part is later used for padding. The second is #(+Qualifier.Name^Format), where the plus
        /// and the qualifier are optional. "{Number,,3}" yields name "Number" and width text "3".
        /// "#(Pump.Number^NNN)" yields qualifier "Pump", name "Number" and width text "NNN".
        /// </summary>
        private static readonly Regex Placeholder = new Regex(
            @"\{(?<curly>[^,{}]+)(?:,(?<curlyFormat>[^,{}]*))?(?:,(?<curlyWidth>[^{}]*))?}|#\(\+?(?<prefix>(?:[A-Za-z_][A-Za-z0-9_]*)?\.)?(?<hash>[A-Za-z_][A-Za-z0-9_]*)(?:\^(?<hashFormat>[^)]*))?\)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// A P&amp;ID object is excluded when its class name or any ancestor equals one of these
        /// names, compared case-insensitively.
        /// </summary>
        private static readonly string[] ExcludedPnIdFamilies = { "Lines", "Nozzles" };

        /// <summary>
        /// This is the 3D counterpart of the P&amp;ID exclusion list, checked the same way against
        /// the class name and its ancestors.
        /// </summary>
        private static readonly string[] ExcludedPipingFamilies = { "Nozzle", "Support" };

        /// <summary>
        /// Keyed ordinally by the exact format string, so "{A}" and "{a}" are cached separately.
        /// Entries are never removed, and the cached token lists are handed out to every caller.
        /// </summary>
        private static readonly Dictionary<string, List<Token>> ParsedFormats = new Dictionary<string, List<Token>>(StringComparer.Ordinal);

        /// <summary>
        /// Only objects with the PnId or Piping scope are covered. A P&amp;ID object whose ancestor
        /// is "Nozzles" returns false even though its own class name differs.
        /// </summary>
        public static bool CoversClass(MatchObject item)
        {
            bool pid = IsPid(item);
            if (!pid && !string.Equals(item.Scope, "Piping", StringComparison.OrdinalIgnoreCase))
                return false;

            return !(pid ? ExcludedPnIdFamilies : ExcludedPipingFamilies).Any(f =>
                string.Equals(item.ClassName, f, StringComparison.OrdinalIgnoreCase)
                || item.AncestorClasses.Any(a => string.Equals(a, f, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// An explicit Tag property wins; otherwise a "Tag" entry in Values is used. The result is
        /// always trimmed and is "" when neither exists.
        /// </summary>
        public static string TagOf(MatchObject item)
        {
            if (!string.IsNullOrWhiteSpace(item.Tag))
                return item.Tag.Trim();

            return TryValue(item, "Tag", out string value) ? value.Trim() : "";
        }

        /// <summary>
        /// Any '?' in the tag counts as unassigned. The reason is empty exactly when the method
        /// returns true.
        /// </summary>
        public static bool HasIdentity(MatchObject item, out string reason)
        {
            string tag = TagOf(item);
            reason = tag.Length == 0
                ? "No tag assigned."
                : tag.IndexOf('?') >= 0
                    ? $"Tag is not fully assigned ('{tag}')."
                    : "";

            return reason.Length == 0;
        }

        /// <summary>
        /// The checks run in order: identity, then line-group agreement, then equal tags, then a
        /// rebuilt tag, then field conflicts. The first failing step returns with its reason.
        /// </summary>
        public static PairEvaluation Compare(MatchObject pnid, MatchObject piping)
        {
            var result = new PairEvaluation();

            // Both sides are checked before returning, so a pair where both tags are missing
            // reports two reasons.
            if (!HasIdentity(pnid, out string pidReason)) result.Reasons.Add("P&ID: " + pidReason);
            if (!HasIdentity(piping, out string pipingReason)) result.Reasons.Add("3D: " + pipingReason);
            if (result.Reasons.Count > 0) return result;
            // This is set only once both sides have a usable tag.
            result.IsIdentityValid = true;

            if (IsLineGroup(pnid) != IsLineGroup(piping))
            {
                result.Reasons.Add("A line group only matches a line group.");
                return result;
            }

            string pidTag = TagOf(pnid);
            string pipingTag = TagOf(piping);
            // For example, "p-101" and "P-101" count as the same tag.
            if (string.Equals(pidTag, pipingTag, StringComparison.OrdinalIgnoreCase))
            {
                result.IsMatch = true;
                result.Reasons.Add("Same tag.");
                return result;
            }

            // The P&ID object is always passed as the third argument, so the mapping is read from
            // its MappedProperties in both directions. A 3D format "P-{Number,,3}" with P&ID
            // Number "7" renders "P-007", which then matches a 3D tag "P-007".
            string rebuilt3D = Render(piping, pnid, pnid);
            string rebuiltPid = Render(pnid, piping, pnid);
            // Render returns null when it cannot rebuild, and null never equals a tag here.
            bool via3D = rebuilt3D != null && string.Equals(rebuilt3D, pipingTag, StringComparison.OrdinalIgnoreCase);
            bool viaPid = rebuiltPid != null && string.Equals(rebuiltPid, pidTag, StringComparison.OrdinalIgnoreCase);

            if (!via3D && !viaPid)
            {
                result.Reasons.Add("Tags differ and no tag format reproduces them.");
                return result;
            }

            // A rebuilt tag proves only the fields used by one format. This check compares every
            // field of both formats, so values outside the rebuilt format cannot disagree
            // silently.
            var conflicts = Conflicts(pnid, piping);
            if (conflicts.Count > 0)
            {
                result.Reasons.Add("Tag rebuilt from its format, but tag fields disagree: " + string.Join(", ", conflicts) + ".");
                return result;
            }

            result.IsMatch = true;
            result.Reasons.Add(via3D
                ? "3D tag rebuilt from P&ID values using the 3D tag format."
                : "P&ID tag rebuilt from 3D values using the P&ID tag format.");

            return result;
        }

        /// <summary>
        /// Read the configured property map and return PnP class name ─> (P&ID property ─> 3D property).
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ParseClassMapping(string xml)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            XElement root = XDocument.Parse(xml).Root;
            if (root is null) return result;

            foreach (XElement map in root.Descendants().Where(e => e.Name.LocalName == "PnPClassMap"))
            {
                // A class map without a Name is skipped entirely.
                string pnp = Child(map, "Name");
                if (pnp.Length == 0) continue;

                var pairs = new List<(string Name, string External, bool Used)>();
                // Only pairs whose nearest PnPClassMap ancestor is this map are read, so the pairs
                // of a nested class map are not counted for its parent as well.
                foreach (XElement pair in map.Descendants().Where(e => e.Name.LocalName == "PnPPropertyPair"
                    && e.Ancestors().First(a => a.Name.LocalName == "PnPClassMap") == map))
                {
                    string name = Child(pair, "Name");
                    string external = Child(pair, "ExternalPropertyName");
                    // Pairs with a missing side or a PnP_ prefix are ignored.
                    if (name.Length == 0 || external.Length == 0 || name.StartsWith("PnP_", StringComparison.OrdinalIgnoreCase)) continue;
                    bool used = string.Equals(Child(pair, "Used"), "true", StringComparison.OrdinalIgnoreCase);
                    // A pair mapping a name to itself is kept only when it is marked as used;
                    // otherwise it adds nothing.
                    if (used || !string.Equals(name, external, StringComparison.OrdinalIgnoreCase)) pairs.Add((name, external, used));
                }

                // Pairs marked as used take precedence over the others.
                var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Within each pass the XML order holds. Each P&ID name and each 3D name is taken
                // at most once, and the first one wins. For example, with (Number→Num, unused) and
                // (Tag→Num, used), Tag→Num is placed first and Number→Num is then skipped because
                // Num is already a target.
                foreach (var pair in pairs.Where(p => p.Used).Concat(pairs.Where(p => !p.Used)))
                {
                    if (!properties.ContainsKey(pair.Name) && !properties.Values.Contains(pair.External, StringComparer.OrdinalIgnoreCase))
                        properties[pair.Name] = pair.External;
                }
                // A class map left with no usable pairs is dropped, and a repeated class name
                // keeps its first map.
                if (properties.Count > 0 && !result.ContainsKey(pnp)) result[pnp] = properties;
            }
            return result;
        }

        /// <summary>
        /// Read the configured target map and return PnP class name ─> configured 3D target class names.
        /// </summary>
        public static Dictionary<string, List<string>> ParseClassTargets(string xml)
        {
            // Classes are keyed case-insensitively. Malformed XML makes XDocument.Parse throw.
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            XElement root = XDocument.Parse(xml).Root;
            if (root is null) return result;

            foreach (XElement map in root.Descendants().Where(e => e.Name.LocalName == "PnPClassMap"))
            {
                string pnp = Child(map, "Name");
                // External-object names use commas; several targets can be configured for the same P&ID class.
                var targets = Child(map, "ExternalObjectName").Split(',').Select(t => t.Trim())
                    .Where(t => t.Length > 0 && !t.StartsWith("PnP_", StringComparison.OrdinalIgnoreCase)).ToList();
                // A class without a name or without usable targets is skipped, and a duplicate
                // class name keeps its first entry.
                if (pnp.Length > 0 && targets.Count > 0 && !result.ContainsKey(pnp)) result[pnp] = targets;
            }
            return result;
        }

        /// <summary>
        /// 対象クラスのマッピングが設定された 3D クラス名のリストを返します。<br/>
        /// Return configured 3D class names, allowing subclasses to inherit from the nearest matching ancestor.
        /// </summary>
        public static List<string> MappedPipingClassesFor(string className, IEnumerable<string> ancestors, IReadOnlyDictionary<string, List<string>> targets)
        {
            // Ancestors are searched in the order given after the class itself. The first hit
            // returns a copy of its list, so callers can change it without touching targets. When
            // nothing matches, the empty list lets ClassAgrees accept every 3D class.
            return new[] { className }.Concat(ancestors).Where(targets.ContainsKey).Select(c => targets[c].ToList()).FirstOrDefault() ?? new List<string>();
        }

        /// <summary>
        /// An empty list of 3D target class names means all 3D object types may pair.
        /// </summary>
        public static bool ClassAgrees(MatchObject pnid, MatchObject piping)
        {
            // A 3D object agrees when its class name or any ancestor equals a configured target,
            // compared case-insensitively.
            return pnid.MappedPipingClasses.Count == 0 || pnid.MappedPipingClasses.Any(c =>
                string.Equals(piping.ClassName, c, StringComparison.OrdinalIgnoreCase)
                || piping.AncestorClasses.Any(a => string.Equals(a, c, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// クラス自身からアンセスター クラスへ最近傍でマップを探します。<br/>
        /// Find the nearest class-level map, preferring a subclass mapping over an inherited mapping.
        /// </summary>
        public static string MappedClassFor(string className, IEnumerable<string> ancestors, IReadOnlyDictionary<string, Dictionary<string, string>> mapping)
        {
            // Returns null when neither the class nor any ancestor has a map. The order of
            // ancestors decides which map is the nearest.
            return new[] { className }.Concat(ancestors).FirstOrDefault(mapping.ContainsKey);
        }

        /// <summary>
        /// クラス マップをまたいで一致するプロパティ名を取り出します。<br/>
        /// Only renamings that recur in at least two class maps and are unambiguous in both directions are kept.
        /// </summary>
        public static Dictionary<string, string> ProjectAliases(IReadOnlyDictionary<string, Dictionary<string, string>> mapping)
        {
            // The pipeline flattens every class map, drops identity pairs and groups equal pairs.
            // The unit separator keeps "AB"+"C" apart from "A"+"BC". Keys are unique within each
            // map, so a count of two or more means the pair occurs in at least two maps. Next it
            // drops any 3D name reached from several P&ID names, then any P&ID name sent to
            // several 3D names. With maps {Number→Num}, {Number→Num} and {Size→Num}, Size→Num
            // occurs once and is dropped, leaving Number→Num.
            return mapping.Values.SelectMany(m => m).Where(p => !string.Equals(p.Key, p.Value, StringComparison.OrdinalIgnoreCase))
                .GroupBy(p => p.Key.ToUpperInvariant() + "\u001F" + p.Value.ToUpperInvariant())
                .Where(g => g.Count() >= 2).Select(g => g.First())
                .GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() == 1).Select(g => g.First())
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() == 1).Select(g => g.First())
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 個別設定を最優先し、無い場合は設定プロジェクトのマップを使います。<br/>
        /// Project-wide aliases only fill in properties the object has that the class map does not already cover.
        /// </summary>
        public static Dictionary<string, string> EffectiveMapping(string className, IEnumerable<string> ancestors, IEnumerable<string> properties,
            IReadOnlyDictionary<string, Dictionary<string, string>> mapping, IReadOnlyDictionary<string, string> aliases, out string mappedClass)
        {
            // mappedClass is "" when no map applies.
            mappedClass = MappedClassFor(className, ancestors, mapping) ?? "";
            // The class map is copied, so adding aliases never changes the shared mapping.
            var result = mappedClass.Length > 0 ? new Dictionary<string, string>(mapping[mappedClass], StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var available = new HashSet<string>(properties, StringComparer.OrdinalIgnoreCase);

            foreach (var alias in aliases)
            {
                // An alias is added only when four conditions hold: the object has the P&ID
                // property, it lacks a property with the 3D name, and neither name is already used
                // by the class map. With alias Number→Num, properties {Number} and an empty class
                // map, the result is {Number→Num}. Had the object also listed Num, the alias would
                // be skipped.
                if (available.Contains(alias.Key) && !available.Contains(alias.Value) && !result.ContainsKey(alias.Key) && !result.Values.Contains(alias.Value, StringComparer.OrdinalIgnoreCase))
                    result[alias.Key] = alias.Value;
            }
            return result;
        }

        /// <summary>
        /// Builds the owner's tag format from the values object's fields, with the pnid argument
        /// deciding which side's mapping translates the names. It returns null when the format has
        /// no placeholder, when a placeholder is foreign, when a counterpart field is absent, or
        /// when its value is blank.
        /// </summary>
        private static string Render(MatchObject owner, MatchObject values, MatchObject pnid)
        {
            List<Token> tokens = Parse(owner.TagFormat);
            if (!tokens.Any(t => t.IsPlaceholder)) return null;

            var builder = new StringBuilder();
            foreach (Token token in tokens)
            {
                if (!token.IsPlaceholder)
                {
                    builder.Append(token.Text);
                    continue;
                }

                // A placeholder qualified with another class refers to a different object and cannot be rendered here.
                if (!IsLocal(owner, token.Qualifier)) return null;
                if (!TryCounterpartValue(owner, token.Text, values, pnid, out string value)) return null;
                value = value.Trim();
                if (value.Length == 0) return null;

                // A class's fixed tag width also applies to the object which supplies that part. This makes a 3D tag
                // and its P&ID counterpart agree even when one side has padded, for example, "03" to "003".
                if (token.Width > 0 && value.Length < token.Width && value.All(char.IsDigit)) value = value.PadLeft(token.Width, '0');
                builder.Append(value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Checks the placeholders of both tag formats. For each one, it compares the owner's own
        /// value with the value of the mapped field on the other side.
        /// </summary>
        private static List<string> Conflicts(MatchObject pnid, MatchObject piping)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (MatchObject owner in new[] { pnid, piping })
            {
                MatchObject other = owner == pnid ? piping : pnid;
                foreach (Token token in Parse(owner.TagFormat).Where(t => t.IsPlaceholder && IsLocal(owner, t.Qualifier)))
                {
                    // The short-circuit order matters. A field is recorded in seen only after both
                    // values are present and non-blank. A field skipped in one format can still be
                    // compared through the other format, yet it is reported only once.
                    if (!TryValue(owner, token.Text, out string left)
                        || !TryCounterpartValue(owner, token.Text, other, pnid, out string right)
                        || left.Trim().Length == 0 || right.Trim().Length == 0
                        || !seen.Add(token.Text) || SameFieldValue(left, right)) continue;
                    result.Add($"{token.Text} '{left.Trim()}' / '{right.Trim()}'");
                }
            }
            return result;
        }

        /// <summary>
        /// Return P&ID field ─> 3D tag field pairs, in the order of the 3D tag format, for fields that have a P&ID value.
        /// </summary>
        public static List<KeyValuePair<string, string>> TransferFields(MatchObject pnid, string pipingTagFormat, string pipingClass, IEnumerable<string> pipingAncestors)
        {
            // A bare 3D object is built so that IsLocal and CounterpartName can work from the
            // format and class names alone. Its field names are then resolved only against the
            // P&ID object.
            var piping = new MatchObject { Scope = "Piping", ClassName = pipingClass, AncestorClasses = pipingAncestors.ToList(), TagFormat = pipingTagFormat };
            var result = new List<KeyValuePair<string, string>>();
            foreach (Token token in Parse(pipingTagFormat).Where(t => t.IsPlaceholder && IsLocal(piping, t.Qualifier)))
            {
                // Each 3D field appears once, even when the format repeats it.
                if (result.Any(r => string.Equals(r.Value, token.Text, StringComparison.OrdinalIgnoreCase))) continue;
                // This translates the 3D field to a P&ID property through the P&ID mapping,
                // falling back to the same name. It yields null when the P&ID object has neither.
                string pidName = CounterpartName(piping, token.Text, pnid, pnid);
                if (pidName != null && TryValue(pnid, pidName, out string value) && value.Trim().Length > 0)
                    result.Add(new KeyValuePair<string, string>(pidName, token.Text));
            }
            return result;
        }

        /// <summary>
        /// P&ID にだけ存在し、送信されない識別子部品がある場合に警告文を返します。<br/>
        /// Warn when the 3D tag would differ from the P&ID tag because some P&ID tag fields are not transferred.
        /// </summary>
        public static string TagTransferWarning(MatchObject pnid, string pipingTagFormat, string pipingClass, IEnumerable<string> pipingAncestors)
        {
            // Returns null when no warning applies: the 3D format cannot be rendered, the P&ID
            // object has no tag, the rendered tag already equals the P&ID tag, or every filled
            // P&ID tag field is transferred.
            var piping = new MatchObject { Scope = "Piping", ClassName = pipingClass, AncestorClasses = pipingAncestors.ToList(), TagFormat = pipingTagFormat };
            string renderedTag = Render(piping, pnid, pnid);
            string pidTag = TagOf(pnid);
            if (renderedTag == null || pidTag.Length == 0 || string.Equals(renderedTag, pidTag, StringComparison.OrdinalIgnoreCase)) return null;
            // ActualName turns each placeholder into the P&ID object's own property name.
            // Placeholders with no such property come back as null and are dropped by OfType.
            var pidFields = Parse(pnid.TagFormat).Where(t => t.IsPlaceholder && IsLocal(pnid, t.Qualifier)).Select(t => ActualName(pnid, t.Text))
                .OfType<string>().Where(f => TryValue(pnid, f, out string value) && value.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The already-materialised ancestor list is passed on, so the caller's enumerable is
            // enumerated only once.
            var transferred = TransferFields(pnid, pipingTagFormat, pipingClass, piping.AncestorClasses);
            var missing = pidFields.Where(f => !transferred.Any(t => string.Equals(t.Key, f, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count == 0) return null;
            // These are P&ID properties that feed the 3D tag but are not part of the P&ID tag
            // format; they explain where the different 3D value comes from.
            var extra = transferred.Where(t => !pidFields.Contains(t.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            var message = new StringBuilder($"The 3D tag will be '{renderedTag}', not the P&ID tag '{pidTag}'. The P&ID tag uses " +
                string.Join(", ", missing.Select(f => $"{f} ('{Value(pnid, f)}')")) + ", which no 3D tag field receives");
            if (extra.Count > 0) message.Append("; instead 3D " + string.Join(", ", extra.Select(t => $"{t.Value} is taken from P&ID {t.Key} ('{Value(pnid, t.Key)}')")));
            message.Append($". Check Project Setup → P&ID Object Mapping for {pnid.ClassName}, or correct the P&ID values.");
            return message.ToString();
        }

        /// <summary>
        /// Returns "" when the field is absent, so the message text never contains null.
        /// </summary>
        private static string Value(MatchObject item, string field)
        {
            return TryValue(item, field, out string value) ? value.Trim() : "";
        }

        /// <summary>
        /// value stays "" when the other object has no counterpart field.
        /// </summary>
        private static bool TryCounterpartValue(MatchObject owner, string field, MatchObject other, MatchObject pnid, out string value)
        {
            value = "";
            string otherField = CounterpartName(owner, field, other, pnid);
            return otherField != null && TryValue(other, otherField, out value);
        }

        /// <summary>
        /// The translation direction depends on which side is the P&amp;ID. When the other object
        /// is the P&amp;ID, the owner's field is a 3D name, so the P&amp;ID key mapped to it is
        /// searched in reverse. When the owner is the P&amp;ID, the field is looked up directly.
        /// When owner and other are the same object, no mapping applies. If the mapped name is
        /// absent on the other object, the unmapped field name is tried, and null means neither
        /// exists.
        /// </summary>
        private static string CounterpartName(MatchObject owner, string field, MatchObject other, MatchObject pnid)
        {
            if (owner != other)
            {
                string mapped = null;
                if (other == pnid) mapped = pnid.MappedProperties.Where(p => string.Equals(p.Value, field, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).FirstOrDefault();
                else if (owner == pnid && pnid.MappedProperties.TryGetValue(field, out string otherField)) mapped = otherField;
                if (mapped != null)
                {
                    string name = ActualName(other, mapped);
                    if (name != null) return name;
                }
            }
            return ActualName(other, field);
        }

        /// <summary>
        /// Built once over a set of targets. Candidates draws on three lookups that are prepared
        /// here or built lazily.
        /// </summary>
        internal sealed class Index
        {
            private readonly List<MatchObject> _targets;
            private readonly List<MatchObject> _formatOwners;
            /// <summary>
            /// Targets grouped by trimmed tag, case-insensitively. Untagged targets share the key
            /// "".
            /// </summary>
            private readonly Dictionary<string, List<MatchObject>> _byTag = new Dictionary<string, List<MatchObject>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// This is filled lazily per source format key and maps each tag rendered from the
            /// source onto the targets that produced it.
            /// </summary>
            private readonly Dictionary<string, Dictionary<string, List<MatchObject>>> _bySourceFormat = new Dictionary<string, Dictionary<string, List<MatchObject>>>(StringComparer.Ordinal);

            public Index(IEnumerable<MatchObject> targets)
            {
                _targets = targets.ToList();
                foreach (MatchObject target in _targets)
                {
                    string tag = AutomaticMatching.TagOf(target);
                    if (!_byTag.TryGetValue(tag, out List<MatchObject> list)) _byTag[tag] = list = new List<MatchObject>();
                    list.Add(target);
                }

                // Identical tag formats need one Render per distinct format, not one per target.
                _formatOwners = _targets.Where(t => t.TagFormat.Trim().Length > 0)
                    .GroupBy(t => t.TagFormat + "\u001F" + t.MappedClass + "\u001F" + t.ClassName, StringComparer.Ordinal)
                    .Select(g => g.First()).ToList();
            }

            /// <summary>
            /// A lazy iterator that yields each candidate at most once, in the order exact tag,
            /// owner-rendered, then source-rendered. It yields nothing beyond this filter, so
            /// Compare still decides the actual match.
            /// </summary>
            public IEnumerable<MatchObject> Candidates(MatchObject source)
            {
                var seen = new HashSet<MatchObject>();

                // 1. Exact tag equality.
                foreach (MatchObject candidate in ByTag(AutomaticMatching.TagOf(source)))
                    if (seen.Add(candidate)) yield return candidate;

                // 2. The owner builds its own tag from the other item's values.
                foreach (MatchObject owner in _formatOwners)
                {
                    // Whichever side is the P&ID supplies MappedProperties for the name
                    // translation.
                    MatchObject pnid = AutomaticMatching.IsPid(source) ? source : owner;
                    // The rendered tag is looked up among all targets, so every target carrying
                    // that tag is returned, not only the owner.
                    foreach (MatchObject candidate in ByTag(AutomaticMatching.Render(owner, source, pnid)))
                        if (seen.Add(candidate)) yield return candidate;
                }

                // 3. The source builds its own tag from a candidate's values.
                if (source.TagFormat.Trim().Length == 0) yield break;
                // MappedClass is part of the key only for P&ID sources, because only then does the
                // source's own mapping affect the rendering.
                string key = source.TagFormat + "\u001F" + (AutomaticMatching.IsPid(source) ? source.MappedClass : "") + "\u001F" + source.ClassName;
                if (!_bySourceFormat.TryGetValue(key, out Dictionary<string, List<MatchObject>> renderedFromSource))
                {
                    renderedFromSource = new Dictionary<string, List<MatchObject>>(StringComparer.OrdinalIgnoreCase);
                    foreach (MatchObject target in _targets)
                    {
                        string rendered = AutomaticMatching.Render(source, target, AutomaticMatching.IsPid(source) ? source : target);
                        if (rendered == null) continue;
                        if (!renderedFromSource.TryGetValue(rendered, out List<MatchObject> list)) renderedFromSource[rendered] = list = new List<MatchObject>();
                        list.Add(target);
                    }
                    _bySourceFormat[key] = renderedFromSource;
                }
                // A target is returned when the source's format, filled with that target's values,
                // reproduces the source's own tag.
                if (renderedFromSource.TryGetValue(AutomaticMatching.TagOf(source), out List<MatchObject> matches))
                    foreach (MatchObject candidate in matches)
                        if (seen.Add(candidate)) yield return candidate;
            }

            private IEnumerable<MatchObject> ByTag(string key)
            {
                // A null key from a failed Render produces no candidates.
                return key != null && _byTag.TryGetValue(key, out List<MatchObject> matches) ? matches : Enumerable.Empty<MatchObject>();
            }
        }

        /// <summary>
        /// A null format becomes "", which parses to no tokens, so Render returns null for it. The
        /// lock covers both the lookup and the insert. For example, "P-{Number,,3}/A" becomes
        /// literal "P-", placeholder Number with width 3, and literal "/A".
        /// </summary>
        private static List<Token> Parse(string format)
        {
            format = format ?? "";
            lock (ParsedFormats)
            {
                if (ParsedFormats.TryGetValue(format, out List<Token> cached)) return cached;

                var tokens = new List<Token>();
                int cursor = 0;
                foreach (Match match in Placeholder.Matches(format))
                {
                    // Text between placeholders is kept verbatim as a literal token.
                    if (match.Index > cursor) tokens.Add(new Token { Text = format.Substring(cursor, match.Index - cursor) });
                    // The curly branch wins when it matched with non-empty text; otherwise the
                    // match came from the hash syntax.
                    bool curly = match.Groups["curly"].Success && match.Groups["curly"].Length > 0;
                    // "prefix." is a qualifier, never part of the rendered value. Cut it once, here.
                    tokens.Add(new Token
                    {
                        IsPlaceholder = true,
                        Text = (curly ? match.Groups["curly"].Value : match.Groups["hash"].Value).Trim(),
                        Qualifier = curly ? "" : match.Groups["prefix"].Value.TrimEnd('.'),
                        Width = Width(curly ? match.Groups["curlyWidth"].Value : match.Groups["hashFormat"].Value)
                    });
                    cursor = match.Index + match.Length;
                }
                // Trailing literal text after the last placeholder.
                if (cursor < format.Length) tokens.Add(new Token { Text = format.Substring(cursor) });

                ParsedFormats[format] = tokens;
                return tokens;
            }
        }

        /// <summary>
        /// "NNN" or "000" gives 3, "4" gives 4, and "0" gives 1 because it is all zeros. Empty
        /// text, "-2" or "D3" gives 0, which means no padding.
        /// </summary>
        private static int Width(string hint)
        {
            hint = (hint ?? "").Trim();
            if (hint.Length == 0) return 0;
            if (hint.All(c => c == 'N' || c == 'n') || hint.All(c => c == '0')) return hint.Length;
            return int.TryParse(hint, out int width) && width > 0 ? width : 0;
        }

        private static string Child(XElement element, string name)
        {
            // Matches on the local name, so XML namespaces are ignored. A missing child yields "".
            return element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
        }

        private static bool TryValue(MatchObject item, string field, out string value)
        {
            // The exact lookup runs first; the case-insensitive scan is the fallback. A null
            // stored value is reported as "" while still returning true.
            if (item.Values.TryGetValue(field, out string exact))
            {
                value = exact ?? "";
                return true;
            }

            var match = item.Values.FirstOrDefault(p => string.Equals(p.Key, field, StringComparison.OrdinalIgnoreCase));
            // When nothing matches, FirstOrDefault returns a pair with a null key, and that null
            // key is what yields false.
            value = match.Value ?? "";
            return match.Key != null;
        }

        private static string ActualName(MatchObject item, string field)
        {
            // Returns the key as it is spelled in Values, or null when absent.
            return item.Values.Keys.FirstOrDefault(k => string.Equals(k, field, StringComparison.OrdinalIgnoreCase));
        }

        private static bool SameFieldValue(string left, string right)
        {
            left = left.Trim();
            right = right.Trim();

            // Numeric tag pieces may be zero-padded differently between P&ID and 3D.
            if (left.Length > 0 && right.Length > 0 && left.All(char.IsDigit) && right.All(char.IsDigit))
                return string.Equals(left.TrimStart('0'), right.TrimStart('0'), StringComparison.Ordinal);

            // Non-numeric pieces compare case-insensitively, so "a" equals "A".
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A placeholder is local when it names this object's own class or an ancestor, names <c>TargetObject</c>,
        /// or carries no name at all. Only another object's class name is a foreign reference.
        /// </summary>
        private static bool IsLocal(MatchObject owner, string qualifier)
        {
            // Curly placeholders always carry an empty qualifier, so they are always local.
            return qualifier.Length == 0
                || string.Equals(qualifier, "TargetObject", StringComparison.OrdinalIgnoreCase)
                || string.Equals(qualifier, owner.ClassName, StringComparison.OrdinalIgnoreCase)
                || owner.AncestorClasses.Any(a => string.Equals(a, qualifier, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsLineGroup(MatchObject item)
        {
            // Matches any class or ancestor name that contains "LineGroup", case-insensitively.
            return item.ClassName.IndexOf("LineGroup", StringComparison.OrdinalIgnoreCase) >= 0
                || item.AncestorClasses.Any(a => a.IndexOf("LineGroup", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsPid(MatchObject item)
        {
            // Only the PnId scope counts as P&ID; every other scope, including Piping, is treated
            // as the 3D side.
            return string.Equals(item.Scope, "PnId", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Literal tokens have IsPlaceholder false and Width 0. For a placeholder, Text holds the
        /// trimmed field name, Qualifier is "" when it is unqualified, and a Width of 0 means no
        /// padding.
        /// </summary>
        private sealed class Token
        {
            public bool IsPlaceholder;
            public int Width;
            public string Qualifier = "";
            public string Text = "";
        }
    }
}
