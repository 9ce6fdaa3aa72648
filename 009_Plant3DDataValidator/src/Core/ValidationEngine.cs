/*
 * Compares two or three loaded data sets on a key field in each and returns a flat list of issues.
 * Keys are trimmed and grouped case-insensitively, and rows with blank keys and keys found more
 * than once are reported first, side by side. Then each distinct key across the sides is visited
 * in case-insensitive order, and a side that lacks the key gets a Missing issue. Where every side
 * holds exactly one row for the key, each field mapping that names at least two fields is compared
 * after trimming and ignoring case, and a ValueMismatch issue records how each side agrees. With
 * no third data set or a blank third key, the same logic runs as a two-way check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core
{
    public static class ValidationEngine
    {
        /// <summary>
        /// Two-way form: passing a null third data set makes has3Way false in the full overload, so
        /// no issues are raised for side C.
        /// </summary>
        public static List<ValidationIssue> Validate(
            ValidationDataSet dataA, string keyA,
            ValidationDataSet dataB, string keyB,
            IReadOnlyList<ValidationFieldMapping> mappings)
        {
            return Validate(dataA, keyA, dataB, keyB, null, "", mappings);
        }

        public static List<ValidationIssue> Validate(
            ValidationDataSet dataA, string keyA,
            ValidationDataSet dataB, string keyB,
            ValidationDataSet dataC, string keyC,
            IReadOnlyList<ValidationFieldMapping> mappings)
        {
            // A three-way check needs both a third data set and a non-blank key; a third data set
            // with a blank key is ignored entirely.
            bool has3Way = dataC != null && !string.IsNullOrWhiteSpace(keyC);
            List<ValidationIssue> issues = new List<ValidationIssue>();
            Dictionary<string, List<ValidationRow>> groupA = GroupByKey(dataA.Rows, keyA);
            Dictionary<string, List<ValidationRow>> groupB = GroupByKey(dataB.Rows, keyB);
            // An empty dictionary keeps later lookups valid when there is no third side.
            Dictionary<string, List<ValidationRow>> groupC = has3Way
                ? GroupByKey(dataC.Rows, keyC)
                : new Dictionary<string, List<ValidationRow>>(StringComparer.OrdinalIgnoreCase);

            // GroupByKey drops rows with blank keys, so these issues are the only place such rows
            // appear, one issue per row.
            AddEmptyKeyIssues(issues, dataA.Rows, keyA, "A");
            AddEmptyKeyIssues(issues, dataB.Rows, keyB, "B");
            if (has3Way)
            {
                AddEmptyKeyIssues(issues, dataC.Rows, keyC, "C");
            }

            // One issue per duplicated key, not one per extra row.
            AddDuplicateIssues(issues, groupA, ValidationIssueKind.DuplicateKeyInA, "A");
            AddDuplicateIssues(issues, groupB, ValidationIssueKind.DuplicateKeyInB, "B");
            if (has3Way)
            {
                AddDuplicateIssues(issues, groupC, ValidationIssueKind.DuplicateKeyInC, "C");
            }

            IEnumerable<string> allKeys = groupA.Keys.Concat(groupB.Keys);
            if (has3Way)
            {
                allKeys = allKeys.Concat(groupC.Keys);
            }

            // Distinct and OrderBy both ignore case, so 'P-101' in A and 'p-101' in B count as one
            // key, and keys come out in a fixed alphabetical order.
            foreach (string key in allKeys.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            {
                List<ValidationRow> rowsA;
                groupA.TryGetValue(key, out rowsA);
                List<ValidationRow> rowsB;
                groupB.TryGetValue(key, out rowsB);
                List<ValidationRow> rowsC = null;
                if (has3Way) groupC.TryGetValue(key, out rowsC);

                bool presentA = rowsA != null;
                bool presentB = rowsB != null;
                // In two-way mode C counts as present, so it never raises MissingInC and never
                // blocks the comparison below.
                bool presentC = !has3Way || rowsC != null;

                // Each missing side gets its own issue, so in a three-way check a key found only
                // in A produces both MissingInB and MissingInC; the message arguments pass false
                // for C in two-way mode, so C is never named there.
                if (!presentA)
                {
                    issues.Add(new ValidationIssue
                    {
                        Kind = ValidationIssueKind.MissingInA,
                        Key = key,
                        RowB = rowsB?.FirstOrDefault(),
                        RowC = rowsC?.FirstOrDefault(),
                        Message = MissingMessage(key, "A", presentB, has3Way && presentC)
                    });
                }
                if (!presentB)
                {
                    issues.Add(new ValidationIssue
                    {
                        Kind = ValidationIssueKind.MissingInB,
                        Key = key,
                        RowA = rowsA?.FirstOrDefault(),
                        RowC = rowsC?.FirstOrDefault(),
                        Message = MissingMessage(key, "B", presentA, has3Way && presentC)
                    });
                }
                if (has3Way && !presentC)
                {
                    issues.Add(new ValidationIssue
                    {
                        Kind = ValidationIssueKind.MissingInC,
                        Key = key,
                        RowA = rowsA?.FirstOrDefault(),
                        RowB = rowsB?.FirstOrDefault(),
                        Message = MissingMessage(key, "C", presentA, presentB)
                    });
                }

                // Values are compared only when the key exists on every active side.
                if (!presentA || !presentB || (has3Way && !presentC)) continue;
                // The key must also occur exactly once on each side; keys that occur more than
                // once get only their duplicate issue.
                if (rowsA.Count != 1 || rowsB.Count != 1 || (has3Way && rowsC.Count != 1)) continue;

                ValidationRow a = rowsA[0];
                ValidationRow b = rowsB[0];
                ValidationRow c = has3Way ? rowsC[0] : null;

                foreach (ValidationFieldMapping mapping in mappings)
                {
                    bool hasA = !string.IsNullOrWhiteSpace(mapping.FieldA);
                    bool hasB = !string.IsNullOrWhiteSpace(mapping.FieldB);
                    bool hasC = has3Way && !string.IsNullOrWhiteSpace(mapping.FieldC);
                    int populated = (hasA ? 1 : 0) + (hasB ? 1 : 0) + (hasC ? 1 : 0);
                    // A mapping that names fewer than two active fields has nothing to compare
                    // against; in two-way mode FieldC never counts.
                    if (populated < 2) continue;

                    // The comparison uses trimmed text, but the issue below records each row's
                    // untrimmed text.
                    string valueA = hasA ? Normalize(a.Text(mapping.FieldA)) : null;
                    string valueB = hasB ? Normalize(b.Text(mapping.FieldB)) : null;
                    string valueC = hasC ? Normalize(c.Text(mapping.FieldC)) : null;

                    // Example: A ' 50 ' and B '50' with no C both trim to '50', so no issue is
                    // raised; differences in case are also ignored.
                    if (ValuesAllEqual(valueA, valueB, valueC)) continue;

                    // Example: A '10', B '10', C '12' gives Agree, Agree, Disagree, which marks C
                    // as the one that differs.
                    var agreement = ComputeAgreement(hasA, valueA, hasB, valueB, hasC, valueC);
                    issues.Add(new ValidationIssue
                    {
                        Kind = ValidationIssueKind.ValueMismatch,
                        Key = key,
                        FieldA = mapping.FieldA,
                        FieldB = mapping.FieldB,
                        FieldC = hasC ? mapping.FieldC : "",
                        ValueA = hasA ? a.Text(mapping.FieldA) : "",
                        ValueB = hasB ? b.Text(mapping.FieldB) : "",
                        ValueC = hasC ? c.Text(mapping.FieldC) : "",
                        RowA = a,
                        RowB = b,
                        RowC = c,
                        ValueAAgreement = agreement.Item1,
                        ValueBAgreement = agreement.Item2,
                        ValueCAgreement = agreement.Item3,
                        Message = MismatchMessage(mapping, hasC)
                    });
                }
            }

            return issues;
        }

        /// <summary>
        /// For each present value, mark Agree if any other present value matches it case-insensitively,
        /// otherwise Disagree. Absent fields are reported as None.
        /// </summary>
        private static (ValueAgreementState, ValueAgreementState, ValueAgreementState) ComputeAgreement(
            bool hasA, string valueA, bool hasB, string valueB, bool hasC, string valueC)
        {
            // Sides without a mapped field stay None; if all three present values differ, each
            // side is marked Disagree.
            ValueAgreementState a = ValueAgreementState.None;
            ValueAgreementState b = ValueAgreementState.None;
            ValueAgreementState c = ValueAgreementState.None;

            if (hasA)
            {
                bool matches = (hasB && Eq(valueA, valueB)) || (hasC && Eq(valueA, valueC));
                a = matches ? ValueAgreementState.Agree : ValueAgreementState.Disagree;
            }
            if (hasB)
            {
                bool matches = (hasA && Eq(valueB, valueA)) || (hasC && Eq(valueB, valueC));
                b = matches ? ValueAgreementState.Agree : ValueAgreementState.Disagree;
            }
            if (hasC)
            {
                bool matches = (hasA && Eq(valueC, valueA)) || (hasB && Eq(valueC, valueB));
                c = matches ? ValueAgreementState.Agree : ValueAgreementState.Disagree;
            }

            return (a, b, c);
        }

        private static bool Eq(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null means "not mapped": the first non-null value is the reference, and every other
        /// non-null value must match it ignoring case; if all are null there is nothing to disagree
        /// with.
        /// </summary>
        private static bool ValuesAllEqual(string a, string b, string c)
        {
            string reference = a ?? b ?? c;
            if (reference == null) return true;
            if (a != null && !string.Equals(a, reference, StringComparison.OrdinalIgnoreCase)) return false;
            if (b != null && !string.Equals(b, reference, StringComparison.OrdinalIgnoreCase)) return false;
            if (c != null && !string.Equals(c, reference, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// presentOther1 and presentOther2 stand for the two remaining sides in A, B, C order: B
        /// and C when A is missing, A and C when B is missing, A and B when C is missing. Example:
        /// B missing, A present, C absent gives "Key 'X' exists in A but not in B."
        /// </summary>
        private static string MissingMessage(string key, string missingSide, bool presentOther1, bool presentOther2)
        {
            var otherSides = new List<string>();
            string side2 = missingSide == "A" ? "B" : "A";
            string side3 = missingSide == "C" ? "B" : "C";
            if (missingSide == "B") { side2 = "A"; side3 = "C"; }
            if (presentOther1) otherSides.Add(side2);
            if (presentOther2) otherSides.Add(side3);
            string where = otherSides.Count == 0
                ? "no other source"
                : otherSides.Count == 1 ? otherSides[0] : string.Join(" and ", otherSides);
            return "Key '" + key + "' exists in " + where + " but not in " + missingSide + ".";
        }

        /// <summary>
        /// Lists every non-blank field name in the mapping, for example "x, y and z differ.",
        /// whether or not that side's value is the one that disagrees; FieldC is left out when
        /// includeC is false.
        /// </summary>
        private static string MismatchMessage(ValidationFieldMapping mapping, bool includeC)
        {
            var differing = new List<string>();
            if (!string.IsNullOrWhiteSpace(mapping.FieldA)) differing.Add(mapping.FieldA);
            if (!string.IsNullOrWhiteSpace(mapping.FieldB)) differing.Add(mapping.FieldB);
            if (includeC && !string.IsNullOrWhiteSpace(mapping.FieldC)) differing.Add(mapping.FieldC);
            if (differing.Count == 0) return "Values differ.";
            if (differing.Count == 1) return differing[0] + " differs.";
            return string.Join(", ", differing.Take(differing.Count - 1)) + " and " + differing[differing.Count - 1] + " differ.";
        }

        /// <summary>
        /// Sorts rows into buckets by trimmed key text with case-insensitive matching; the first
        /// spelling seen becomes the dictionary key, and blank keys are dropped.
        /// </summary>
        private static Dictionary<string, List<ValidationRow>> GroupByKey(IEnumerable<ValidationRow> rows, string keyField)
        {
            Dictionary<string, List<ValidationRow>> groups = new Dictionary<string, List<ValidationRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (ValidationRow row in rows)
            {
                string key = Normalize(row.Text(keyField));
                if (string.IsNullOrWhiteSpace(key)) continue;
                List<ValidationRow> bucket;
                if (!groups.TryGetValue(key, out bucket))
                {
                    bucket = new List<ValidationRow>();
                    groups[key] = bucket;
                }
                bucket.Add(row);
            }
            return groups;
        }

        /// <summary>
        /// Uses the same trim-and-blank test as GroupByKey, so exactly the rows dropped there are
        /// reported here; only the row and field for the given side are filled in.
        /// </summary>
        private static void AddEmptyKeyIssues(List<ValidationIssue> issues, IEnumerable<ValidationRow> rows, string keyField, string side)
        {
            foreach (ValidationRow row in rows.Where(r => string.IsNullOrWhiteSpace(Normalize(r.Text(keyField)))))
            {
                issues.Add(new ValidationIssue
                {
                    Kind = ValidationIssueKind.EmptyKey,
                    RowA = side == "A" ? row : null,
                    RowB = side == "B" ? row : null,
                    RowC = side == "C" ? row : null,
                    FieldA = side == "A" ? keyField : "",
                    FieldB = side == "B" ? keyField : "",
                    FieldC = side == "C" ? keyField : "",
                    Message = "Data " + side + " has a row with an empty key field."
                });
            }
        }

        /// <summary>
        /// Points at the first row of each duplicated group; the message gives the total number of
        /// rows sharing the key.
        /// </summary>
        private static void AddDuplicateIssues(List<ValidationIssue> issues, Dictionary<string, List<ValidationRow>> groups, ValidationIssueKind kind, string side)
        {
            foreach (KeyValuePair<string, List<ValidationRow>> group in groups.Where(g => g.Value.Count > 1))
            {
                issues.Add(new ValidationIssue
                {
                    Kind = kind,
                    Key = group.Key,
                    RowA = side == "A" ? group.Value.FirstOrDefault() : null,
                    RowB = side == "B" ? group.Value.FirstOrDefault() : null,
                    RowC = side == "C" ? group.Value.FirstOrDefault() : null,
                    Message = string.Format("Key '{0}' appears {1} times in Data {2}.", group.Key, group.Value.Count, side)
                });
            }
        }

        /// <summary>
        /// Null becomes an empty string and outer whitespace is removed; case is left as is, and
        /// callers compare ignoring case.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? "").Trim();
        }
    }
}
