/*
 * Converts weld number series and property mappings between the settings objects and the editable
 * text of the settings window. The parse methods read one entry per non-blank line. On a malformed
 * line they throw a FormatException that names its 1-based line number. Save parses and validates
 * both texts before it loads, updates and writes the stored settings, so any error stops it before
 * anything is saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WeldManager.Core;

namespace WeldManager.UI
{
    /// <summary>
    /// The settings window's text form of the weld settings: series as "name; start; class, class"
    /// and mappings as "side; source class; source property; weld class; weld property", one a line.
    /// </summary>
    internal static class WeldSettingsText
    {
        /// <summary>
        /// Invariant culture is used here and in ParseRules so that formatting and parsing agree on
        /// any machine; a series named Shop starting at 100 with classes A and B becomes "Shop;
        /// 100; A, B".
        /// </summary>
        internal static string FormatRules(IEnumerable<WeldNumberRule> rules) =>
            string.Join(Environment.NewLine, rules.Select(r =>
                $"{r.Name}; {r.StartNumber.ToString(CultureInfo.InvariantCulture)}; {string.Join(", ", r.Classes)}"));

        internal static List<WeldNumberRule> ParseRules(string text)
        {
            List<WeldNumberRule> rules = new();
            foreach ((string line, int number) in Lines(text))
            {
                // Exactly three fields are required, so a series name cannot contain ';'; only the
                // start number field is checked here, and it must be an integer.
                string[] fields = line.Split(';');
                if (fields.Length != 3 || !int.TryParse(fields[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int start))
                    throw new FormatException($"Series line {number}: write name; start number; weld classes.");
                // Empty class entries are dropped, so "A, , B," gives [A, B], and an empty third
                // field gives an empty class list.
                rules.Add(new WeldNumberRule
                {
                    Name = fields[0].Trim(),
                    StartNumber = start,
                    Classes = fields[2].Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList(),
                });
            }
            return rules;
        }

        internal static string FormatMappings(IEnumerable<WeldPropertyMapping> mappings) =>
            string.Join(Environment.NewLine, mappings.Select(m =>
                $"{m.Side.ToString(CultureInfo.InvariantCulture)}; {m.SourceClass}; {m.SourceProperty}; {m.WeldClass}; {m.WeldProperty}"));

        internal static List<WeldPropertyMapping> ParseMappings(string text)
        {
            List<WeldPropertyMapping> mappings = new();
            foreach ((string line, int number) in Lines(text))
            {
                // Every field is trimmed, and all five must be present; the side is only parsed
                // here, and when mappings are applied a side outside 1 to the weld's port count is
                // skipped.
                string[] fields = line.Split(';').Select(f => f.Trim()).ToArray();
                if (fields.Length != 5 || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int side))
                    throw new FormatException($"Mapping line {number}: write side; source class; source property; weld class; weld property.");
                mappings.Add(new WeldPropertyMapping
                {
                    Side = side, SourceClass = fields[1], SourceProperty = fields[2], WeldClass = fields[3], WeldProperty = fields[4],
                });
            }
            return mappings;
        }

        /// <summary>The weld classes that can be numbered and the properties of every class.</summary>
        internal static string DescribeProject()
        {
            string classes = string.Join(", ", WeldNumberLocker.GetNumberingClasses());
            return "Weld classes: " + (classes.Length == 0 ? "<none>" : classes) + Environment.NewLine +
                string.Join(Environment.NewLine, WeldNumberLocker.GetPropertySchema().Select(c => c.Key + ": " + string.Join(", ", c.Value)));
        }

        /// <summary>Checks the series and mappings against the project and saves them.</summary>
        internal static WeldSettings Save(bool autoNumber, string rulesText, string mappingsText)
        {
            // Parsing and both validations run before Load, so any exception reaches the window
            // with nothing written.
            List<WeldNumberRule> rules = ParseRules(rulesText);
            List<WeldPropertyMapping> mappings = ParseMappings(mappingsText);
            WeldNumberLocker.ValidateNumberRules(rules);
            WeldNumberLocker.ValidateMappings(mappings);
            // Loading the current settings first keeps anything this form does not edit; only
            // these three values are replaced.
            WeldSettings settings = WeldSettings.Load();
            settings.AutoNumberNewWelds = autoNumber;
            settings.NumberRules = rules;
            settings.Mappings = mappings;
            settings.Save();
            return settings;
        }

        /// <summary>
        /// Splitting on '\n' and trimming also removes the '\r' of Windows line ends; numbering
        /// counts blank lines too, so an error message matches the line the user sees in the box.
        /// </summary>
        static IEnumerable<(string Line, int Number)> Lines(string text) =>
            (text ?? "").Split('\n').Select((line, index) => (line.Trim(), index + 1)).Where(l => l.Item1.Length > 0);
    }
}
