/*
 * A WPF dialog that edits a copy of the revision configuration for one selected title block. It
 * covers the numbering scheme, the list of revision fields, and a grid that maps every (slot,
 * field) pair to an attribute tag. The constructor flattens the block's profile rows into a list
 * of MappingItem entries. Every button handler commits pending grid edits, changes Config.Fields
 * or that list, and refreshes both grids. ValidateAndClose checks everything, rebuilds the profile
 * rows from the flat list, and sets SaveAction and DialogResult for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Plant3DRevisionManager.Config;
using Plant3DRevisionManager.Core;

namespace Plant3DRevisionManager.UI
{
    public partial class RevisionSettingsWindow : Window
    {
        private readonly SelectedTitleBlock _selectedBlock;
        private readonly bool _numberingLocked;
        /// <summary>
        /// Flat list with one entry per slot per field, bound to MappingGrid. Removing entries or
        /// changing Slot only shows in the grid after RefreshGrids.
        /// </summary>
        private readonly List<MappingItem> _mappings = new List<MappingItem>();

        public RevisionProjectConfig Config { get; }
        public RevisionSettingsSaveAction SaveAction { get; private set; }

        public RevisionSettingsWindow(RevisionProjectConfig config, SelectedTitleBlock selectedBlock, bool numberingLocked)
        {
            InitializeComponent();
            // Edits go to Config.Clone() rather than the passed object, and the caller reads the
            // edited result from Config.
            Config = config.Clone();
            _selectedBlock = selectedBlock;
            _numberingLocked = numberingLocked;
            NumberingCombo.ItemsSource = Enum.GetValues(typeof(RevisionNumberingScheme));
            NumberingCombo.SelectedItem = Config.NumberingScheme;
            NumberingCombo.IsEnabled = !numberingLocked;
            NumberingLockText.Text = numberingLocked
                ? "Numbering is locked because this DWG already has revisions."
                : "";
            FieldTypeColumn.ItemsSource = Enum.GetValues(typeof(RevisionFieldType));
            BlockNameText.Text = selectedBlock.EffectiveBlockName;
            AvailableTagsText.Text = selectedBlock.AttributeTags.Count == 0
                ? "No editable attributes were found."
                : string.Join(", ", selectedBlock.AttributeTags);
            FieldsGrid.ItemsSource = Config.Fields;

            var profile = GetOrCreateProfile();
            NewestAtHighestSlotCheck.IsChecked = profile.NewestRevisionPlacement == NewestRevisionPlacement.Top;
            // The pattern detector only runs when the profile has no rows, so rows that are
            // already saved are never replaced on open.
            if (profile.Rows.Count == 0)
                profile.Rows.AddRange(RevisionAttributePatternDetector.Detect(
                    selectedBlock.AttributeTags,
                    Config.Fields));
            // Rows are flattened in slot order, then in field order. For example, 2 rows and 3
            // fields give 6 items: slot 1's three fields, then slot 2's.
            foreach (var row in profile.Rows.OrderBy(row => row.Slot))
                foreach (var field in Config.Fields)
                    _mappings.Add(new MappingItem(
                        row.Slot,
                        field.Id,
                        field.Label,
                        row.TagFor(field.Id)));
            MappingGrid.ItemsSource = _mappings;
        }

        private TitleBlockProfile GetOrCreateProfile()
        {
            // Profiles are matched by block name, ignoring case. A missing profile is added to
            // Config.Profiles at once, so the later call in ValidateAndClose finds this same
            // instance.
            var existing = Config.Profiles.FirstOrDefault(item =>
                string.Equals(item.EffectiveBlockName, _selectedBlock.EffectiveBlockName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                return existing;
            existing = new TitleBlockProfile { EffectiveBlockName = _selectedBlock.EffectiveBlockName };
            Config.Profiles.Add(existing);
            return existing;
        }

        private void AddField_Click(object sender, RoutedEventArgs e)
        {
            // Commits first so a label still being typed is in Config.Fields before the count and
            // the mappings are read.
            CommitGrids();
            var field = new RevisionFieldDefinition
            {
                Label = "Field " + Config.Fields.Count,
                Type = RevisionFieldType.Text
            };
            Config.Fields.Add(field);
            // One empty mapping is added per existing slot. With no rows yet, the field gets no
            // mappings until a row is added.
            foreach (var slot in _mappings.Select(item => item.Slot).Distinct().OrderBy(value => value))
                _mappings.Add(new MappingItem(slot, field.Id, field.Label, ""));
            RefreshGrids(field);
        }

        private void RemoveField_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            if (!(FieldsGrid.SelectedItem is RevisionFieldDefinition field)) return;
            // The system field is refused with a notice, so it stays in the list.
            if (field.IsSystem)
            {
                MessageBox.Show(this, "Revision Number is a required system field and cannot be removed.", "Revision Configuration",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Config.Fields.Remove(field);
            _mappings.RemoveAll(item => string.Equals(item.FieldId, field.Id, StringComparison.OrdinalIgnoreCase));
            RefreshGrids();
        }

        private void AddRow_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            // The new slot is one past the highest one, or 1 when there are no mappings. For
            // example, slots 1 and 2 give 3.
            var slot = _mappings.Select(item => item.Slot).DefaultIfEmpty(0).Max() + 1;
            foreach (var field in Config.Fields)
                _mappings.Add(new MappingItem(slot, field.Id, field.Label, ""));
            RefreshGrids();
        }

        private void RemoveRow_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            if (!(MappingGrid.SelectedItem is MappingItem selected)) return;
            // Removes every field of the selected item's slot, then renumbers the remaining slots
            // from 1 without gaps. For example, removing slot 2 of 1, 2, 3 turns the old 3 into 2.
            // ToList takes the slot values before they are rewritten inside the loop.
            _mappings.RemoveAll(item => item.Slot == selected.Slot);
            var slot = 1;
            foreach (var oldSlot in _mappings.Select(item => item.Slot).Distinct().OrderBy(value => value).ToList())
            {
                foreach (var item in _mappings.Where(item => item.Slot == oldSlot))
                    item.Slot = slot;
                slot++;
            }
            RefreshGrids();
        }

        private void AutoMap_Click(object sender, RoutedEventArgs e)
        {
            CommitGrids();
            // Starts with all of the block's tags and drops each tag once it is assigned, so one
            // run never gives the same tag to two empty items.
            var unused = new HashSet<string>(_selectedBlock.AttributeTags, StringComparer.OrdinalIgnoreCase);
            // Only items that are still empty are filled; tags already mapped are left alone.
            foreach (var item in _mappings.Where(item => string.IsNullOrWhiteSpace(item.AttributeTag)))
            {
                var field = Config.Fields.FirstOrDefault(candidate => candidate.Id == item.FieldId);
                if (field == null) continue;
                // Exact candidate names are tried first, in their listed order. The fallback takes
                // a tag whose normalized form contains the normalized label and holds the slot
                // number with no digit next to it. For example, label "Checked By" with slot 2
                // accepts "CHK_CHECKEDBY_2" but not "CHECKEDBY12".
                var match = CandidateTags(field, item.Slot).FirstOrDefault(tag => unused.Contains(tag));
                if (match == null)
                {
                    var label = NormalizeToken(field.Label);
                    match = unused.FirstOrDefault(tag =>
                        NormalizeToken(tag).Contains(label, StringComparison.OrdinalIgnoreCase) &&
                        Regex.IsMatch(tag, @"(^|\D)" + item.Slot + @"(\D|$)"));
                }
                if (match == null) continue;
                item.AttributeTag = match;
                unused.Remove(match);
            }
            RefreshGrids();
        }

        /// <summary>
        /// Builds the exact tag names to try for a slot, compared later without case through the
        /// unused set. Slot 3 of a date field gives REV_DATE_3, REVDATE3, DATE_3, DATE3. A field
        /// with another label, such as "Drawn by", gives DRAWNBY_3 and DRAWNBY3.
        /// </summary>
        private static IEnumerable<string> CandidateTags(RevisionFieldDefinition field, int slot)
        {
            if (field.IsSystem)
                return new[]
                {
                    "REV_" + slot, "REV" + slot, "REVISION_" + slot, "REVISION" + slot
                };
            if (field.Type == RevisionFieldType.Date)
                return new[]
                {
                    "REV_DATE_" + slot, "REVDATE" + slot, "DATE_" + slot, "DATE" + slot
                };
            if (string.Equals(field.Id, "description", StringComparison.OrdinalIgnoreCase))
                return new[]
                {
                    "REV_DESC_" + slot, "REVDESC" + slot, "DESC_" + slot, "DESC" + slot,
                    "DESCRIPTION_" + slot, "DESCRIPTION" + slot
                };
            var label = NormalizeToken(field.Label);
            return new[] { label + "_" + slot, label + slot };
        }

        /// <summary>
        /// Both buttons run the same validation and differ only in the SaveAction the caller
        /// receives.
        /// </summary>
        private void SaveUser_Click(object sender, RoutedEventArgs e) => ValidateAndClose(RevisionSettingsSaveAction.SaveUser);
        private void Export_Click(object sender, RoutedEventArgs e) => ValidateAndClose(RevisionSettingsSaveAction.ExportShared);

        private void ValidateAndClose(RevisionSettingsSaveAction action)
        {
            CommitGrids();
            // The combo's scheme is copied only when numbering is not locked, so a locked scheme
            // keeps its cloned value.
            if (!_numberingLocked && NumberingCombo.SelectedItem is RevisionNumberingScheme scheme)
                Config.NumberingScheme = scheme;

            if (Config.Fields.Any(field => string.IsNullOrWhiteSpace(field.Label)))
            {
                Warn("Every field needs a label.");
                return;
            }
            // Counts fields, not mappings: fewer than three fields blocks saving whatever the grid
            // holds.
            if (Config.Fields.Count < 3)
            {
                Warn("A revision needs at least three mapped attributes, including Revision Number.");
                return;
            }
            // Labels are compared trimmed and without case, so "Date" and " date " count as the
            // same label.
            var duplicateLabel = Config.Fields
                .GroupBy(field => field.Label.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1)?.Key;
            if (duplicateLabel != null)
            {
                Warn("Field label '" + duplicateLabel + "' is used more than once.");
                return;
            }
            foreach (var field in Config.Fields.Where(field => field.Type == RevisionFieldType.Date))
            {
                try
                {
                    // Formats today's date as a probe and throws the result away. A pattern that
                    // raises FormatException is rejected, and an empty format is tested as
                    // dd.MM.yyyy.
                    DateTime.Today.ToString(string.IsNullOrWhiteSpace(field.DisplayFormat) ? "dd.MM.yyyy" : field.DisplayFormat);
                }
                catch (FormatException)
                {
                    Warn("Date format '" + field.DisplayFormat + "' for " + field.Label + " is not valid.");
                    return;
                }
            }
            if (_mappings.Count == 0)
            {
                Warn("Add at least one revision row.");
                return;
            }
            if (_mappings.Any(item => string.IsNullOrWhiteSpace(item.AttributeTag)))
            {
                Warn("Map every field in every row before saving.");
                return;
            }
            // Tags are trimmed and then looked up in the block's tags without case. Only the first
            // missing tag is reported.
            var missing = _mappings.Select(item => item.AttributeTag.Trim())
                .FirstOrDefault(tag => !_selectedBlock.AttributeTags.Contains(tag, StringComparer.OrdinalIgnoreCase));
            if (missing != null)
            {
                Warn("Attribute '" + missing + "' does not exist on the selected block.");
                return;
            }
            // Duplicate tags are checked only within each slot, not across different slots.
            foreach (var slotGroup in _mappings.GroupBy(item => item.Slot))
            {
                var duplicate = slotGroup.GroupBy(item => item.AttributeTag.Trim(), StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault(group => group.Count() > 1)?.Key;
                if (duplicate != null)
                {
                    Warn("Row " + slotGroup.Key + " maps attribute '" + duplicate + "' more than once.");
                    return;
                }
            }

            var profile = GetOrCreateProfile();
            profile.EffectiveBlockName = _selectedBlock.EffectiveBlockName;
            profile.NewestRevisionPlacement = NewestAtHighestSlotCheck.IsChecked == true
                ? NewestRevisionPlacement.Top
                : NewestRevisionPlacement.Bottom;
            // Replaces the profile's rows with the flat list grouped by slot. Each row maps field
            // id to trimmed tag, with keys compared without case.
            profile.Rows = _mappings.GroupBy(item => item.Slot).OrderBy(group => group.Key).Select(group => new RevisionRowMapping
            {
                Slot = group.Key,
                AttributeTags = group.ToDictionary(item => item.FieldId, item => item.AttributeTag.Trim(), StringComparer.OrdinalIgnoreCase)
            }).ToList();
            // RevisionConfigStore.Normalize runs on the whole config before the dialog closes.
            RevisionConfigStore.Normalize(Config);
            SaveAction = action;
            // Setting DialogResult closes a window opened with ShowDialog, and the caller then
            // reads SaveAction and Config.
            DialogResult = true;
        }

        private void CommitGrids()
        {
            // Each grid commits its cell edit and then its row edit, which pushes edited values
            // into the bound items.
            FieldsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            FieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            MappingGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            MappingGrid.CommitEdit(DataGridEditingUnit.Row, true);
            // Copies renamed field labels into the mapping items. Items whose field is gone keep
            // their old label.
            foreach (var item in _mappings)
                item.FieldLabel = Config.Fields.FirstOrDefault(field => field.Id == item.FieldId)?.Label ?? item.FieldLabel;
        }

        /// <summary>
        /// The grids are refreshed explicitly after each change. An optional field argument is
        /// selected afterwards, which is how a new field gets selected.
        /// </summary>
        private void RefreshGrids(RevisionFieldDefinition select = null)
        {
            FieldsGrid.Items.Refresh();
            MappingGrid.Items.Refresh();
            if (select != null)
                FieldsGrid.SelectedItem = select;
        }

        private void Warn(string message) =>
            MessageBox.Show(this, message, "Revision Configuration", MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Uppercases the value and drops every character except A–Z and 0–9. For example, "Rev.
        /// Date" becomes "REVDATE".
        /// </summary>
        private static string NormalizeToken(string value) =>
            Regex.Replace(value.ToUpperInvariant(), @"[^A-Z0-9]", "");

        /// <summary>
        /// One cell of the mapping grid: a slot and a field paired with a tag. Slot is settable so
        /// rows can be renumbered, while FieldId stays fixed.
        /// </summary>
        private sealed class MappingItem
        {
            public int Slot { get; set; }
            public string FieldId { get; }
            public string FieldLabel { get; set; }
            public string AttributeTag { get; set; }

            public MappingItem(int slot, string fieldId, string fieldLabel, string attributeTag)
            {
                Slot = slot;
                FieldId = fieldId;
                FieldLabel = fieldLabel;
                AttributeTag = attributeTag;
            }
        }
    }
}
