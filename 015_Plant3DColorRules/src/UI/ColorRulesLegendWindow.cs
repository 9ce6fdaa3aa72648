/*
 * Shows one modeless WPF legend window for the active color set in ColorRuleService, with a color
 * chip per value and, once counted, how many objects carry each value. ShowLegend creates the
 * window on the first call; later calls re-render and activate the open window. Render rebuilds
 * the body from ColorRuleService.ActiveEntry on every call, and ActiveChanged events queue a
 * Render on the UI thread. CountObjects scans the active drawing under a document lock, stores
 * case-insensitive per-value counts tagged with the entry's key, then re-renders. Closing the
 * window unsubscribes and clears the singleton, so the next ShowLegend builds a fresh window.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Plant3DColorRules.Core;
using Plant3DColorRules.Models;
using Plant3DToolkit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Plant3DColorRules.UI
{
    /// <summary>
    /// Read-only peek at the active color set: every value and color in the set,
    /// plus a count of how many objects use each one. A single instance is kept —
    /// it re-renders when the active set changes.
    /// </summary>
    internal sealed class ColorRulesLegendWindow : Window
    {
        /// <summary>
        /// The one open window, or null when none is open; the Closed handler sets it back to null.
        /// </summary>
        private static ColorRulesLegendWindow _instance;

        private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _subtitle = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        private readonly Border _originTag = new() { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _originText = new();
        private readonly StackPanel _body = new() { Margin = new Thickness(10) };
        private readonly TextBlock _status = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        private readonly Button _countButton = new() { Content = "Count objects", Margin = new Thickness(0) };

        /// <summary>
        /// Built by CountsKey for the entry the counts were taken from; it is null whenever _counts
        /// is null.
        /// </summary>
        private string _countsKey;
        /// <summary>
        /// Object counts per value from the last scan, with case-insensitive keys; null means not
        /// counted, which CountFor and OtherCount pass on as null rather than zero.
        /// </summary>
        private Dictionary<string, int> _counts;

        private ColorRulesLegendWindow()
        {
            ToolkitWindowTheme.Attach(this);
            WindowPlacementStore.Attach(this, "Plant3DColorRules.LegendWindow");
            Resources.MergedDictionaries.Add(new ColorRulesTheme());

            Title = "Color Rules Legend";
            Width = 320;
            Height = 440;
            MinWidth = 220;
            MinHeight = 200;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            // These are resource references rather than fixed values, so they are looked up from
            // the merged ColorRulesTheme and follow any later change to those resources.
            SetResourceReference(BackgroundProperty, "SurfaceBrush");
            _subtitle.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            _status.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            _originTag.SetResourceReference(StyleProperty, "Tag");
            _originText.SetResourceReference(StyleProperty, "TagText");
            _originTag.Child = _originText;

            var header = new Border
            {
                Child = new StackPanel { Children = { _title, _subtitle, _originTag } }
            };
            header.SetResourceReference(StyleProperty, "HeaderBar");
            header.Padding = new Thickness(10, 8, 10, 8);

            _countButton.ToolTip = "Count the objects per value in the active drawing and its xrefs (read only).";
            _countButton.Click += (_, _) => CountObjects();

            var footerGrid = new DockPanel();
            // A DockPanel gives its last child the remaining space, so the button is docked right
            // and added first, and the status text fills what is left.
            DockPanel.SetDock(_countButton, Dock.Right);
            footerGrid.Children.Add(_countButton);
            footerGrid.Children.Add(_status);
            var footer = new Border { Child = footerGrid };
            footer.SetResourceReference(StyleProperty, "FooterBar");

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            // Header and footer go in before the scroll viewer, so the scroll viewer, added last,
            // fills the space between them.
            root.Children.Add(header);
            root.Children.Add(footer);
            root.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _body,
            });
            Content = root;

            // A static event keeps a reference to this window, so the Closed handler must
            // unsubscribe; otherwise a closed window would keep rendering and stay in memory.
            ColorRuleService.ActiveChanged += OnActiveChanged;
            Closed += (_, _) =>
            {
                ColorRuleService.ActiveChanged -= OnActiveChanged;
                _instance = null;
            };

            Render();
        }

        // ---- show ----

        public static void ShowLegend()
        {
            if (_instance == null)
            {
                _instance = new ColorRulesLegendWindow();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_instance);
            }
            else
            {
                // An existing window is re-rendered so it shows the current state, then brought to
                // the front.
                _instance.Render();
                _instance.Activate();
            }
        }

        // ---- render ----

        private void OnActiveChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues Render on this window's dispatcher, so Render runs on the UI
            // thread after the handler returns, whichever thread raised the event.
            Dispatcher.BeginInvoke(new Action(Render));
        }

        private void Render()
        {
            // Every render starts from an empty body and rebuilds all sections.
            _body.Children.Clear();

            var entry = ColorRuleService.ActiveEntry;
            if (entry == null)
            {
                _title.Text = "Color Rules are off";
                _subtitle.Text = "Apply a color set from the ribbon or Color Rules Settings.";
                _originTag.Visibility = Visibility.Collapsed;
                _countButton.IsEnabled = false;
                _status.Text = "";
                return;
            }

            var set = entry.Set;

            // Counts belong to one (set, property) pairing — drop them on any change.
            if (!string.Equals(_countsKey, CountsKey(entry), StringComparison.Ordinal))
            {
                // For example, counts taken under key "A|Size" are dropped once the active entry
                // yields "B|Size" or "A|Spec".
                _counts = null;
                _countsKey = null;
            }

            _title.Text = string.IsNullOrWhiteSpace(entry.Name) ? "(unnamed)" : entry.Name;
            _subtitle.Text = $"Color by {set.PropertyName}";
            _originTag.Visibility = Visibility.Visible;
            _originText.Text = entry.OriginLabel;
            _countButton.IsEnabled = !string.IsNullOrWhiteSpace(set.PropertyName);
            // While the counts are still valid, the status line keeps the scan summary.
            if (_counts == null)
            {
                _status.Text = "";
            }

            // Labels are trimmed, and blank values show as "(empty)" and are flagged. The count
            // lookup uses the trimmed value, with null or blank becoming "". So " 6in " is shown
            // and counted as "6in".
            var values = set.Values
                .Select(v => new LegendChip(
                    v.Color,
                    string.IsNullOrWhiteSpace(v.Value) ? "(empty)" : v.Value.Trim(),
                    string.IsNullOrWhiteSpace(v.Value),
                    CountFor(v.Value?.Trim() ?? ""),
                    null))
                .ToList();
            AddSection("Values", values, values.Count == 0 ? "No values in this set." : null);

            var extras = new List<LegendChip>();
            // The "Empty values" chip is added only when no listed row is blank, so blank values
            // never get two chips.
            var hasEmptyRow = set.Values.Any(v => string.IsNullOrWhiteSpace(v.Value));
            if (set.EmptyValueColor != null && !hasEmptyRow)
                extras.Add(new LegendChip(set.EmptyValueColor, "Empty values", true, CountFor(""), null));
            if (set.OtherValuesColor != null)
                extras.Add(new LegendChip(set.OtherValuesColor, "Other values", true, OtherCount(set), null));
            if (set.ColorOthers.Enabled)
                extras.Add(new LegendChip(set.ColorOthers.Color,
                    $"Non-Plant objects · {set.ColorOthers.TransparencyPercent} %",
                    true,
                    null,
                    $"Blocks, xrefs and 3D solids · {set.ColorOthers.Color.Label} · " +
                    $"{set.ColorOthers.TransparencyPercent} % transparent"));

            if (extras.Count > 0)
            {
                AddSection("Everything else", extras, null);
            }
        }

        private void AddSection(string title, IReadOnlyList<LegendChip> chips, string emptyText)
        {
            // The first element in the body gets no top margin; each later heading gets 8 to
            // separate sections.
            var heading = new TextBlock { Text = title, Margin = new Thickness(0, _body.Children.Count == 0 ? 0 : 8, 0, 6) };
            heading.SetResourceReference(StyleProperty, "SectionTitle");
            _body.Children.Add(heading);

            // When emptyText is given, only the heading and the hint are added and the chips are
            // ignored.
            if (emptyText != null)
            {
                var empty = new TextBlock { Text = emptyText };
                empty.SetResourceReference(StyleProperty, "Hint");
                _body.Children.Add(empty);
                return;
            }

            var list = new ItemsControl
            {
                ItemsSource = chips,
                ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
            };
            list.SetResourceReference(ItemsControl.ItemTemplateProperty, "LegendChipTemplate");
            _body.Children.Add(list);
        }

        private int? CountFor(string value)
        {
            // This returns null when nothing has been counted and 0 when a count exists but the
            // value was not found. The dictionary ignores case, so "6IN" finds "6in".
            return _counts == null ? null : _counts.TryGetValue(value, out var count) ? count : 0;
        }

        /// <summary>Counted objects whose value isn't listed and isn't blank — the fallback bucket.</summary>
        private int? OtherCount(ColorSet set)
        {
            if (_counts == null)
            {
                return null;
            }
            // Blank rows add "" to this set; OtherCount still leaves out empty keys through its
            // Length check.
            var listed = new HashSet<string>(
                set.Values.Select(v => (v.Value ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);
            // Empty keys are skipped, so blank values belong to the "Empty values" chip. For
            // example, counts {"6in":4, "8in":2, "":3} with only "6in" listed give 2.
            return _counts.Where(p => p.Key.Length > 0 && !listed.Contains(p.Key)).Sum(p => p.Value);
        }

        // ---- count ----

        private void CountObjects()
        {
            var entry = ColorRuleService.ActiveEntry;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active entry this does nothing, and Render has already disabled the button
            // in that state.
            if (entry == null)
            {
                return;
            }
            if (doc == null)
            {
                _status.Text = "Open a Plant 3D drawing first.";
                return;
            }

            var previous = Cursor;
            Cursor = System.Windows.Input.Cursors.Wait;
            try
            {
                Engine.ScanResult result;
                // The scan runs from a button click in a modeless window, outside any command, so
                // the document is locked for the scan and the using block releases the lock.
                using (doc.LockDocument())
                {
                    result = ColorRuleService.Engine.ScanDistinctValues(
                        doc, entry.Set.PropertyName, ColorPropertySource.Component);
                }

                // The scan values are copied with a case-insensitive comparer, and the key is
                // recorded before Render so Render's key check keeps these counts.
                _counts = new Dictionary<string, int>(result.Values, StringComparer.OrdinalIgnoreCase);
                _countsKey = CountsKey(entry);
                // Render draws the chips again with their counts, then the summary is written to
                // the status line.
                Render();

                _status.Text = $"{result.ObjectsWithProperty} of {result.PlantObjects} Plant objects " +
                               $"have '{entry.Set.PropertyName}'.";
                // Scan notes appear as a tooltip, one per line, and the tooltip is cleared when
                // there are none.
                _status.ToolTip = result.Notes.Count == 0 ? null : string.Join("\n", result.Notes);
            }
            catch (Exception ex)
            {
                // If the scan throws, _counts and _countsKey keep their earlier values and only
                // the status line changes.
                _status.Text = "Count failed: " + ex.Message;
            }
            finally
            {
                // The wait cursor is restored whether the count succeeded or failed.
                Cursor = previous;
            }
        }

        private static string CountsKey(ColorSetEntry entry)
        {
            // For example, entry key "Piping" and property "Size" give "Piping|Size".
            return entry.Key + "|" + entry.Set.PropertyName;
        }
    }
}
