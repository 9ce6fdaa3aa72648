/*
 * Picks a class's essential columns for four fixed slots: tag, line tag, item number and
 * description. Each slot has a display label and a read-only flag. For each slot, Resolve takes
 * the first candidate name found among the available columns, ignoring case. It returns that
 * column's own spelling together with the slot's index as its priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DQuickEdit.Config
{
    internal static class EssentialPropertyPreset
    {
        /// <summary>
        /// Array position sets each slot's Priority from 0 to 3. Within a slot, candidates listed
        /// earlier win over later ones.
        /// </summary>
        private static readonly Slot[] Slots =
        [
            new() { DisplayName = "Tag", ReadOnly = true,
                Candidates = ["Tag", "TagNo", "TagNumber", "EquipmentTag", "InstrumentTag"] },
            new() { DisplayName = "Line tag", ReadOnly = true,
                Candidates = ["LineNumber", "LineTag", "PipelineTag", "PipeLineTag", "P3dLineGroupTag"] },
            new() { DisplayName = "Item number", ReadOnly = false,
                Candidates = ["Number", "ItemNumber", "ItemNo", "PositionNumber"] },
            new() { DisplayName = "Description", ReadOnly = false,
                Candidates = ["LongDescription", "Description", "PartSizeLongDesc", "ShortDescription"] },
        ];

        private sealed class Slot
        {
            public string DisplayName { get; init; } = "";
            public string[] Candidates { get; init; } = Array.Empty<string>();
            public bool ReadOnly { get; init; }
        }

        public static IReadOnlyList<EssentialPropertySelection> Resolve(IEnumerable<string> availableColumns)
        {
            // Blank names are dropped, and names differing only in case collapse to the first
            // spelling, so ToDictionary cannot throw. The map turns a candidate into the column's
            // real casing. For example, columns "TAGNO" and "tag" give the Tag slot "tag", because
            // "Tag" is its first candidate.
            var actualNames = availableColumns
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToDictionary(name => name, name => name, StringComparer.OrdinalIgnoreCase);

            var result = new List<EssentialPropertySelection>();
            for (int i = 0; i < Slots.Length; i++)
            {
                var slot = Slots[i];
                string? actual = slot.Candidates
                    .Select(candidate => actualNames.TryGetValue(candidate, out var name) ? name : null)
                    .FirstOrDefault(name => name != null);
                // Slots with no matching column are skipped, so priorities can have gaps, such as
                // 0, 2 and 3.
                if (actual != null)
                    result.Add(new EssentialPropertySelection(actual, slot.DisplayName, slot.ReadOnly, i));
            }
            return result;
        }
    }

    internal sealed class EssentialPropertySelection
    {
        public EssentialPropertySelection(string name, string displayName, bool readOnly, int priority)
        {
            Name = name;
            DisplayName = displayName;
            ReadOnly = readOnly;
            Priority = priority;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public bool ReadOnly { get; }
        public int Priority { get; }
    }
}
