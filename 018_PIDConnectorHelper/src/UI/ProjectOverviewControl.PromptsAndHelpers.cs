/*
 * Builds small modal dialogs in code for naming a group and editing a node comment, and handles
 * the overview's comment, tree-expansion, line-copy and layout-mode commands. The command handlers
 * share state with the rest of the control: _selectionCommentKey picks the comment being edited,
 * _selectionTree holds the group nodes, _suppressLayoutChange marks programmatic layout changes,
 * and _drawings decides whether a redraw is needed. The static helpers turn connector property
 * text into a pipe size in millimetres, then map that size to weights, brushes and labels. Further
 * helpers find where a line from a box or circle centre meets its border, and build
 * order-independent keys and display names. Comment edits run in a fixed order: save the comment,
 * refresh the button label and inline text, redraw, then report status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using PIDConnectorHelper.Models;
using UserControl = System.Windows.Controls.UserControl;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Prompts for a short single-line text value (collection-group names). Returns "" when cancelled.
        /// </summary>
        private string PromptForText(string title, string prompt, string defaultValue)
        {
            // The owner is the window hosting this control, so the fixed-size dialog opens centred
            // over it.
            Window dialog = new Window
            {
                Title = title,
                Width = 360,
                Height = 160,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 6) });
            TextBox box = new TextBox { Text = defaultValue, Padding = new Thickness(6, 4, 6, 4) };
            panel.Children.Add(box);

            StackPanel buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // IsDefault lets Enter press OK. IsCancel lets Esc or Cancel close the dialog with no
            // true result, so ShowDialog is not true and the method returns "" instead of the
            // typed text.
            Button ok = new Button { Content = "OK", Padding = new Thickness(16, 4, 16, 4), IsDefault = true };
            Button cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Plant3DToolkit.UI.ToolkitWindowTheme.Attach(dialog);
            dialog.Content = panel;
            box.Focus();
            // Only this handler sets DialogResult to true. For example, if "Pumps" is typed and
            // the dialog is then cancelled, the method returns "".
            ok.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
            return dialog.ShowDialog() == true ? box.Text : "";
        }

        /// <summary>
        /// Multi-line comment editor for a selected overview node. Returns the original value (or "") if cancelled.
        /// </summary>
        private string PromptForComment(string title, string prompt, string defaultValue)
        {
            // The comment dialog is larger than the text prompt so it can hold a multi-line box, a
            // character counter and three buttons.
            Window dialog = new Window
            {
                Title = title,
                Width = 420,
                Height = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = prompt, Margin = new Thickness(0, 0, 0, 6) });

            // A null default is treated as "". AcceptsReturn lets Enter add a line break inside
            // the box, and MaxLength caps typed text at the same 150 the counter shows.
            TextBox box = new TextBox
            {
                Text = defaultValue ?? "",
                Padding = new Thickness(6, 4, 6, 4),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 100,
                MaxLength = 150
            };
            panel.Children.Add(box);

            // The counter starts from the default's length, so "abc" shows 3/150. If
            // Theme.SecondText is missing or is not a brush, the counter falls back to gray.
            TextBlock counter = new TextBlock
            {
                Text = $"{(defaultValue ?? "").Length}/150",
                FontSize = 10,
                Foreground = Resources["Theme.SecondText"] as Brush ?? Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // The counter is recomputed on every text change, so it tracks typing, pasting and
            // Clear.
            box.TextChanged += (_, _) => counter.Text = $"{box.Text.Length}/150";
            panel.Children.Add(counter);

            StackPanel buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            Button clear = new Button { Content = "Clear", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0), ToolTip = "Remove the comment." };
            Button ok = new Button { Content = "OK", Padding = new Thickness(16, 4, 16, 4), IsDefault = true };
            Button cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            buttons.Children.Add(clear);
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);

            Plant3DToolkit.UI.ToolkitWindowTheme.Attach(dialog);
            dialog.Content = panel;
            box.Focus();
            // All text is selected so that typing replaces the existing comment instead of
            // appending to it.
            box.SelectAll();
            ok.Click += (_, _) => { dialog.DialogResult = true; dialog.Close(); };
            cancel.Click += (_, _) => { dialog.DialogResult = false; dialog.Close(); };
            // Clear empties the box and accepts the dialog, so the method returns "", which the
            // caller treats as a removed comment.
            clear.Click += (_, _) => { box.Text = ""; dialog.DialogResult = true; dialog.Close(); };
            // A cancel returns the original value, so the caller sees no change and skips saving.
            return dialog.ShowDialog() == true ? box.Text : defaultValue ?? "";
        }

        /// <summary>
        /// Edits the comment for the currently selected overview node and does nothing when no node
        /// key is set.
        /// </summary>
        private void EditComment_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_selectionCommentKey))
            {
                return;
            }

            // A key starting with "cluster|" in any letter case is a drawing group; any other key
            // is a single drawing. The choice only changes the dialog wording.
            bool isCluster = _selectionCommentKey.StartsWith("cluster|", StringComparison.OrdinalIgnoreCase);
            string title = isCluster ? "Edit Cluster Comment" : "Edit Drawing Comment";
            string prompt = isCluster
                ? "Note for this drawing group (shown inside the combined cluster sphere):"
                : "Note for this drawing (shown inside its sphere):";
            string current = CommentFor(_selectionCommentKey);
            string result = PromptForComment(title, prompt, current);
            // An unchanged result, which includes every cancel, returns early, so nothing is
            // saved, redrawn or reported.
            if (result == current)
            {
                return;
            }

            SetComment(_selectionCommentKey, result);
            if (EditCommentButton != null)
            {
                // The button reads "Add Comment..." once the comment is blank and "Edit
                // Comment..." otherwise.
                EditCommentButton.Content = string.IsNullOrWhiteSpace(result) ? "Add Comment..." : "Edit Comment...";
            }
            ShowInlineComment(_selectionCommentKey);
            DrawOverview();
            Report(string.IsNullOrWhiteSpace(result) ? "Cleared comment." : "Saved comment.");
        }

        /// <summary>
        /// The flag is set on each group model first; ApplyTreeViewExpansion then copies it onto
        /// the visible tree items.
        /// </summary>
        private void ExpandAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (SelectionGroupNode node in _selectionTree)
            {
                node.IsExpanded = true;
            }
            ApplyTreeViewExpansion();
        }

        private void CollapseAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (SelectionGroupNode node in _selectionTree)
            {
                node.IsExpanded = false;
            }
            ApplyTreeViewExpansion();
        }

        /// <summary>
        /// Copies each top-level group node's IsExpanded onto its TreeViewItem. ContainerFromIndex
        /// returns null for items whose container has not been generated, and those are skipped.
        /// Nested items are not touched.
        /// </summary>
        private void ApplyTreeViewExpansion()
        {
            if (SelectionTree == null)
            {
                return;
            }

            for (int i = 0; i < SelectionTree.Items.Count; i++)
            {
                if (SelectionTree.ItemContainerGenerator.ContainerFromIndex(i) is TreeViewItem tvi
                    && SelectionTree.Items[i] is SelectionGroupNode node)
                {
                    tvi.IsExpanded = node.IsExpanded;
                }
            }
        }

        /// <summary>
        /// Double-click a row with a Line number copies the tag and confirms it in the status bar.
        /// </summary>
        private void SelectionTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only line rows with a non-blank Line react to the double-click; group rows are
            // ignored.
            if (SelectionTree?.SelectedItem is SelectionLineNode lineNode
                && !string.IsNullOrWhiteSpace(lineNode.Line))
            {
                try
                {
                    // The "(no line)" placeholder is never put on the clipboard.
                    if (!string.IsNullOrWhiteSpace(lineNode.Line) && lineNode.Line != "(no line)")
                    {
                        // If SetText throws, the catch below also skips the status report.
                        System.Windows.Clipboard.SetText(lineNode.Line);
                    }
                    Report($"Copied line tag: {lineNode.Line}");
                }
                catch
                {
                    // clipboard may be locked
                }
            }
        }

        /// <summary>
        /// Reads the enum name stored in the selected combo item's Tag. It falls back to
        /// DrawingNumber when nothing is selected, the Tag is not a string, or the name does not
        /// parse.
        /// </summary>
        private OverviewLayoutMode CurrentLayoutMode()
        {
            if (LayoutModeCombo.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && Enum.TryParse(tag, out OverviewLayoutMode mode))
            {
                return mode;
            }
            return OverviewLayoutMode.DrawingNumber;
        }

        /// <summary>
        /// An unrecognised mode name falls back to DrawingNumber. If no combo item's Tag matches
        /// the mode, the selection stays as it was.
        /// </summary>
        private void SetLayoutMode(string modeName, bool suppressDraw = false)
        {
            if (!Enum.TryParse(modeName, out OverviewLayoutMode mode))
            {
                mode = OverviewLayoutMode.DrawingNumber;
            }

            // The flag is true only while SelectedItem is being changed here, so code that reads
            // it during that change can tell this programmatic set from a user choice.
            _suppressLayoutChange = true;
            foreach (ComboBoxItem item in LayoutModeCombo.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag is string tag && Enum.TryParse(tag, out OverviewLayoutMode itemMode) && itemMode == mode)
                {
                    LayoutModeCombo.SelectedItem = item;
                    break;
                }
            }
            _suppressLayoutChange = false;

            // A redraw happens only when the caller allows it and at least one drawing is loaded.
            if (!suppressDraw && _drawings.Count > 0)
            {
                DrawOverview();
            }
        }

        /// <summary>
        /// Tries the property keys in the listed order, and the first value that parses wins. The
        /// result keeps the size in millimetres, the raw text and the key it came from. If no key
        /// parses, it falls back to the line number, so "6\"-P-1001" gives 152.4 from key
        /// "LineNumber". Returns null when nothing parses.
        /// </summary>
        private static PipeSizeInfo? ResolvePipeSizeInfo(OpcItem opc)
        {
            foreach (string key in new[] { "PipeSize", "PipeLineSize", "PipeLineGroupNominalSize", "Size", "NominalSize", "Nominal Size", "DN", "NPS", "Line Size", "PnPBase.Size", "PipeLineGroup.Size", "InletOutletFlowArrow.Size" })
            {
                string value = FirstProperty(opc, key);
                double? size = ParsePipeSize(value);
                if (size.HasValue)
                {
                    return new PipeSizeInfo(size.Value, value, key);
                }
            }

            double? fromLine = ParsePipeSize(opc.LineNumber);
            return fromLine.HasValue ? new PipeSizeInfo(fromLine.Value, opc.LineNumber, "LineNumber") : null;
        }

        /// <summary>
        /// Patterns are tried in priority order: DN prefix in mm, NPS prefix in inches, a number
        /// followed by in, inch or ", a number followed by mm, then a bare number taken as mm. For
        /// example, "DN 80" gives 80, "NPS 4" gives 101.6, "2,5\"" gives 63.5 and "150 mm" gives
        /// 150. "PN16" gives null, because no word boundary splits N from 16.
        /// </summary>
        private static double? ParsePipeSize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            Match dn = Regex.Match(value, @"\bDN\s*(\d+(?:[.,]\d+)?)\b", RegexOptions.IgnoreCase);
            if (dn.Success && TryParseDouble(dn.Groups[1].Value, out double dnValue))
            {
                return dnValue;
            }

            Match nps = Regex.Match(value, @"\bNPS\s*(\d+(?:[.,]\d+)?)\b", RegexOptions.IgnoreCase);
            if (nps.Success && TryParseDouble(nps.Groups[1].Value, out double npsValue))
            {
                return npsValue * 25.4;
            }

            Match inch = Regex.Match(value, "\\b(\\d+(?:[.,]\\d+)?)\\s*(?:(?:in|inch)\\b|\")", RegexOptions.IgnoreCase);
            if (inch.Success && TryParseDouble(inch.Groups[1].Value, out double inchValue))
            {
                return inchValue * 25.4;
            }

            Match mm = Regex.Match(value, @"\b(\d+(?:[.,]\d+)?)\s*mm\b", RegexOptions.IgnoreCase);
            if (mm.Success && TryParseDouble(mm.Groups[1].Value, out double mmValue))
            {
                return mmValue;
            }

            if (Regex.IsMatch(value.Trim(), @"^\d+(?:[.,]\d+)?$") && TryParseDouble(value.Trim(), out double plainValue))
            {
                return plainValue;
            }

            return null;
        }

        /// <summary>
        /// The comma is swapped for a dot before an invariant-culture parse, so "2,5" becomes 2.5
        /// regardless of the machine's culture.
        /// </summary>
        private static bool TryParseDouble(string value, out double result)
        {
            return double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Sizes fall into bands: up to 50 gives 1, up to 100 gives 2, up to 200 gives 4, up to 400
        /// gives 7, and anything larger gives 10. A missing or non-positive size gives 1, so 150
        /// gives 4.
        /// </summary>
        private static double SizeWeight(double? size)
        {
            if (!size.HasValue || size.Value <= 0)
            {
                return 1.0;
            }

            double value = size.Value;
            if (value <= 50) return 1.0;
            if (value <= 100) return 2.0;
            if (value <= 200) return 4.0;
            if (value <= 400) return 7.0;
            return 10.0;
        }

        private static string FormatSize(double size)
        {
            // Rounds to whole millimetres, so 101.6 shows as "DN102". Zero or negative shows as
            // "unknown".
            return size <= 0 ? "unknown" : $"DN{Math.Round(size):0}";
        }

        private static string SizeMixLabel(IEnumerable<double> sizes)
        {
            // Drops non-positive sizes, rounds them, groups equal values, and keeps at most four
            // groups, largest first. For example, [101.6, 100, 50, 50] gives "DN102 x1, DN100 x1,
            // DN50 x2". Empty input gives "".
            IEnumerable<IGrouping<double, double>> groups = sizes.Where((double s) => s > 0).Select(s => Math.Round(s)).GroupBy((double s) => s).OrderByDescending(g => g.Key).Take(4);
            return string.Join(", ", groups.Select(g => $"{FormatSize(g.Key)} x{g.Count()}"));
        }

        /// <summary>
        /// Uses the same band limits as SizeWeight up to 200, but every size above 200 shares one
        /// brush. Each call creates a new brush.
        /// </summary>
        private static SolidColorBrush SizeBrush(double? size)
        {
            if (!size.HasValue || size.Value <= 0)
            {
                return new SolidColorBrush(Color.FromRgb(0x8B, 0x98, 0xA8));
            }
            if (size.Value <= 50)
            {
                return new SolidColorBrush(Color.FromRgb(0x6D, 0x8F, 0xA8));
            }
            if (size.Value <= 100)
            {
                return new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57));
            }
            if (size.Value <= 200)
            {
                return new SolidColorBrush(Color.FromRgb(0xC2, 0x83, 0x14));
            }
            return new SolidColorBrush(Color.FromRgb(0x9A, 0x4E, 0x00));
        }

        /// <summary>
        /// Writes the colour as #RRGGBB with alpha dropped. Any brush that is not a
        /// SolidColorBrush, including null, gets the fixed fallback.
        /// </summary>
        private static string BrushToCss(Brush brush)
        {
            if (!(brush is SolidColorBrush solid))
            {
                return "#7c8fa3";
            }
            return $"#{solid.Color.R:X2}{solid.Color.G:X2}{solid.Color.B:X2}";
        }

        private void Report(string message)
        {
            // Raises StatusReported when it has subscribers; otherwise the message is dropped.
            StatusReported?.Invoke(message);
        }

        /// <summary>
        /// Reuses an already open document whose Name equals the path, ignoring case. Otherwise it
        /// opens the file through the DocumentManager with read-only set to false.
        /// </summary>
        private static Document OpenDrawing(string path)
        {
            foreach (Document candidate in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (string.Equals(candidate.Name, path, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, false);
        }

        private static Point Center(Rect rect)
        {
            return new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        }

        /// <summary>
        /// Returns the point where the ray from the rectangle's centre toward the target crosses
        /// the border. The smaller of the two axis scales picks the side hit first. For a 100x40
        /// rect centred at (50,20) aimed at (150,20): dx=100, scaleX=0.5, scaleY is infinite, so
        /// the result is (100,20).
        /// </summary>
        private static Point EdgePoint(Rect rect, Point toward)
        {
            Point center = Center(rect);
            double dx = toward.X - center.X;
            double dy = toward.Y - center.Y;
            if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
            {
                return center;
            }
            // A near-zero axis offset is given infinite scale, so that axis never limits the hit
            // point.
            double scaleX = Math.Abs(dx) < 0.001 ? double.PositiveInfinity : rect.Width / 2 / Math.Abs(dx);
            double scaleY = Math.Abs(dy) < 0.001 ? double.PositiveInfinity : rect.Height / 2 / Math.Abs(dy);
            double scale = Math.Min(scaleX, scaleY);
            return new Point(center.X + dx * scale, center.Y + dy * scale);
        }

        /// <summary>
        /// Uses the circle inscribed in the rectangle, whose radius is half the smaller side; a
        /// 100x40 rect gives radius 20.
        /// </summary>
        private static Point CircleEdgePoint(Rect rect, Point toward)
        {
            Point center = Center(rect);
            Vector direction = toward - center;
            if (direction.Length < 0.001)
            {
                return center;
            }
            direction.Normalize();
            double radius = Math.Min(rect.Width, rect.Height) / 2;
            return center + direction * radius;
        }

        /// <summary>
        /// Moves the edge point a further gap outward along the centre-to-edge direction. It
        /// returns the edge point unchanged when that direction is degenerate or when IsFinite
        /// rejects the result.
        /// </summary>
        private static Point OffsetFromEdge(Point edgePoint, Point boxCenter, double gap)
        {
            Vector outward = edgePoint - boxCenter;
            if (outward.Length < 0.001)
            {
                return edgePoint;
            }
            outward.Normalize();
            Point result = edgePoint + outward * gap;
            return IsFinite(result) ? result : edgePoint;
        }

        /// <summary>
        /// Counts distinct links. Each link can be reported from both ends, so the key puts the
        /// smaller row id first: 7→12 and 12→7 both become "7:12" and count once. Connectors
        /// without a target row id are skipped.
        /// </summary>
        private static int ConnectedPairCount(IReadOnlyList<OpcItem> connectors)
        {
            return connectors
                .Where(c => c.IsConnected && c.ConnectedToRowId.HasValue)
                .Select(c =>
                {
                    int other = c.ConnectedToRowId.GetValueOrDefault();
                    return c.RowId < other ? $"{c.RowId}:{other}" : $"{other}:{c.RowId}";
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        private static string ResolveDwgTitle(DrawingNode drawing)
        {
            // The first non-placeholder connector carrying any title key supplies the title, with
            // keys checked in the listed order within each connector.
            string title = drawing.Connectors
                .Where(c => !c.IsPlaceholder)
                .Select(c => FirstProperty(c,
                    "DwgTitle",
                    "DWG Title",
                    "DrawingTitle",
                    "Drawing Title",
                    "SheetTitle",
                    "Sheet Title",
                    "Title"))
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

            if (string.IsNullOrWhiteSpace(title))
            {
                // With no title property, the file name without extension is used; a blank path
                // yields a blank title.
                title = Path.GetFileNameWithoutExtension(drawing.Path);
            }
            return title;
        }

        /// <summary>
        /// Prefers the file name without extension and falls back to the node's Name when the path
        /// is blank.
        /// </summary>
        private static string ResolveDwgFileNumber(DrawingNode drawing)
        {
            if (!string.IsNullOrWhiteSpace(drawing.Path))
            {
                return Path.GetFileNameWithoutExtension(drawing.Path);
            }
            return drawing.Name;
        }

        private static string ResolveDrawingName(string path, OpcItem opc)
        {
            // Falls back from the display name to the file name to a fixed "(Unknown Drawing)", so
            // the result is never blank.
            return FirstNonEmpty(opc.DrawingDisplayName, Path.GetFileNameWithoutExtension(path), "(Unknown Drawing)");
        }

        /// <summary>
        /// Values that are blank or whitespace count as missing. Returns "" when no key has a
        /// value.
        /// </summary>
        private static string FirstProperty(OpcItem opc, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (opc.Properties.TryGetValue(key, out string value) && !string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return "";
        }

        private static string ConnectorLabel(OpcItem opc)
        {
            // Prefer the O/D value; fall back to the connector number, Tag, or row id.
            return FirstNonEmpty(opc.OriginOrDestination, opc.ConnectorNumber, opc.Tag, $"#{opc.RowId}");
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Whitespace-only values count as empty. Returns "" when every value is blank.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }

        private static string DrawingId(string path)
        {
            // The hash ignores case, so paths that differ only in letter case map to the same id.
            return "d" + Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(path)).ToString(CultureInfo.InvariantCulture);
        }

        private static string RouteKey(string fromPath, string toPath)
        {
            // Orders the two paths case-insensitively, so ("B","A") and ("A","B") both give "A|B",
            // and a route in either direction shares one key.
            return string.Compare(fromPath, toPath, StringComparison.OrdinalIgnoreCase) > 0
                ? $"{toPath}|{fromPath}"
                : $"{fromPath}|{toPath}";
        }
    }
}
