/*
 * Shows a dialog that proposes a perpendicular side branch on one straight segment of an existing
 * tray run, or edits an existing branch. The constructor reads the network from the root route and
 * collects stock choices that suit the main run's kind: sheet-branch, ladder, or same-series
 * overlap stock. It then builds the controls and wires every input to the local Recalculate.
 * Recalculate parses the distance and builds a branch route, then asks TrayNetworkMath to insert
 * or move the branch and previews the result. The caller reads Proposed, Branch, Distance and
 * Side, and Accept is enabled only after a recalculation finishes without an exception.
 */
namespace Plant3DCableBasket.UI;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Plant3DCableBasket.Bom;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Routing;

/// <summary>
/// Connects an independently chosen stock size at an explicit distance on an existing tray. The root remains continuous.
/// </summary>
internal sealed class TrayBranchWindow : Window
{
    /// <summary>
    /// Proposed is the whole root route with the branch applied; both properties are assigned only
    /// inside Recalculate, so they stay null when no choice is selected.
    /// </summary>
    internal DirectTrayRoute Proposed { get; private set; } = null!;
    internal DirectTrayRoute Branch { get; private set; } = null!;

    /// <summary>
    /// Distance is in physical units, after conversion from the drawing-unit text, and it is set
    /// before the geometry is built, so it updates even when the later steps fail.
    /// </summary>
    internal double Distance { get; private set; }
    /// <summary>
    /// 1 means left of the main direction and -1 means right; the value multiplies the sideways
    /// offsets.
    /// </summary>
    internal int Side { get; private set; }

    /// <summary>
    /// existing is an index into the network's Branches; when it is given, that branch is moved or
    /// restocked instead of a new one being inserted.
    /// </summary>
    internal TrayBranchWindow(DirectTrayRoute root, int mainRun, int segment, double distance, int? existing = null)
    {
        Title = existing == null ? "Branch — perpendicular side connection" : "Edit Branch — position and stock profile";
        Width = 900;
        Height = 740;
        Rect work = SystemParameters.WorkArea;
        // Keeps the window inside the screen work area, with a small margin left over.
        MaxHeight = work.Height - 35;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var n = TrayNetworkMath.GetNetwork(root);
        var main = n.Runs[mainRun];

        // Library products from every run in the network are resolved, not just those from the
        // main run.
        var catalog = n.Runs.Where(r => r.Spec?.LibraryProducts != null).SelectMany(r => TrayLibraryCatalog.Resolve(r.Spec!.LibraryProducts!));
        // The folder library is read only for sheet-branch or ladder mains, and the empty callback
        // discards whatever Read reports.
        var scannedDrawingCatalog = main.Spec.SheetBranch || main.Profile.Ladder != null
            ? TrayFolderLibrary.Read(_ => { })
            : Array.Empty<DirectTraySpecChoice>();
        TrayProductSnapshot stock = main.Spec.Straight.Product;
        // Folder entries come first, so DistinctBy keeps the folder version of a duplicate
        // identity. Sheet-branch stock must share the library and manufacturer. Ladder stock must
        // also be no taller than the main, and other stock must be overlap stock of the same spec
        // name.
        var choices = scannedDrawingCatalog
            .Concat(catalog)
            .DistinctBy(c => c.Spec.Straight.Identity)
            .Where(c => main.Spec.SheetBranch
                ? c.Spec.SheetBranch && c.Spec.Straight.Product.LibraryId == stock.LibraryId && c.Spec.Straight.Product.Manufacturer == stock.Manufacturer
                : main.Profile.Ladder != null
                    ? c.Profile.Ladder != null && c.Profile.HeightMm <= main.Profile.HeightMm && c.Spec.Straight.Product.LibraryId == stock.LibraryId && c.Spec.Straight.Product.Manufacturer == stock.Manufacturer
                    : c.Spec.StraightOverlap && c.Spec.Name == main.Spec.Name)
            .ToArray();

        var layout = new DockPanel { Margin = new Thickness(18) };
        Content = layout;
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(buttons);

        var panel = new StackPanel();
        layout.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(SettingsStyle.Text(Title, 20, bold: true));
        panel.Children.Add(SettingsStyle.Text($"Main: {main.Spec.Straight.Description} · Item {main.Spec.Straight.Article}", 13, SettingsStyle.Muted));
        panel.Children.Add(SettingsStyle.Text(main.Spec.SheetBranch
            ? "Branch uses a compatible documented ASNRE side connector when one is present in the saved product tables; otherwise it forms a plain field opening. Choose exact open tray stock below. Bottoms align; the branch must be no taller than the main. Different gauges leave a floor thickness step. Use Tee or Cross separately to insert a manufacturer fitting with its article and takeouts. Material/construction selections retain independent stock identities; fabrication suitability requires project review."
            : main.Profile.Ladder != null
                ? "Branch field-cuts the main side rail and connects exact ladder stock at the outside face. Bottoms align; the branch must be no taller than the main. No manufacturer fitting or hardware is inferred. Add another Branch on the opposite side for a crossing. BOM counts each stock article's straight metres."
                : "Choose any explicit stock size in this saved series. Bottoms align; the main remains continuous. Add a second Branch on the opposite side for a crossing. BOM counts straight centreline metres with each item's own number.", 13, SettingsStyle.Muted));
        // With an empty choice list nothing is selected, so Recalculate returns at once and Accept
        // stays disabled.
        var select = new ComboBox { ItemsSource = choices, DisplayMemberPath = "Label", SelectedIndex = 0, Margin = new Thickness(0, 12, 0, 10), Padding = new Thickness(5) }; panel.Children.Add(select);
        var side = new ComboBox { ItemsSource = new[] { "Left of main direction", "Right of main direction" }, SelectedIndex = 0, Padding = new Thickness(5) }; panel.Children.Add(side);
        TrayUnitScale units = TrayDrawingUnits.Active;
        panel.Children.Add(SettingsStyle.Text($"Distance from the physical main straight start ({units.Symbol})", 13));
        // The text uses invariant culture and drawing units, which matches the parse in
        // Recalculate.
        var along = new TextBox { Text = units.ToDrawing(distance).ToString("0.######", CultureInfo.InvariantCulture), Padding = new Thickness(5) };
        panel.Children.Add(along);
        TextBlock note = SettingsStyle.Text(""), error = SettingsStyle.Text("");
        panel.Children.Add(note); panel.Children.Add(error);
        var preview = new TrayProductPreview(); panel.Children.Add(preview);
        var accept = SettingsStyle.Button(existing == null ? "Draw branch" : "Review change", () => DialogResult = true, true);
        buttons.Children.Add(accept); buttons.Children.Add(SettingsStyle.Button("Cancel", () => DialogResult = false));

        if (existing != null)
        {
            var original = n.Branches[existing.Value];
            // The mapping mirrors Recalculate: a stored Side of 1 is index 0, left.
            side.SelectedIndex = original.Side == 1 ? 0 : 1;
            // Exactly one choice must match the stored branch stock, otherwise Single throws here
            // in the constructor, outside Recalculate's catch.
            select.SelectedItem = choices.Single(c => c.Spec.Straight.Matches(n.Runs[original.BranchRun].Spec.Straight));
        }

        // The handlers are attached after the edit state is restored, so those assignments trigger
        // nothing, and one explicit call computes the initial state.
        select.SelectionChanged += (_, _) => Recalculate(); side.SelectionChanged += (_, _) => Recalculate(); along.TextChanged += (_, _) => Recalculate(); Recalculate();

        void Recalculate()
        {
            // Accept is disabled first, so an early return or an exception leaves it off.
            accept.IsEnabled = false;
            try
            {
                if (select.SelectedItem is not DirectTraySpecChoice choice) return;
                if (!double.TryParse(along.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double position) || !double.IsFinite(position))
                    throw new ArgumentException($"Enter a finite distance in {units.Symbol} (decimal point).");
                position = units.ToPhysical(position);
                Distance = position;
                Side = side.SelectedIndex == 0 ? 1 : -1;
                TrayDisplayFrame f = DirectTrayMath.Plan(main).Straights[segment];
                // The start lies on the main's side edge at the entered distance, shifted
                // vertically by half the height difference. For example, a 60 mm branch on a 100
                // mm main is shifted by -20 mm, which matches the bottom alignment stated in the
                // UI text.
                TrayDisplayVector start = f.Start + f.X * position + f.Y * (Side * main.Profile.WidthMm / 2) + f.Z * ((choice.Profile.HeightMm - main.Profile.HeightMm) / 2);
                // This is a provisional perpendicular run, 1000 mm long, pointing away from the
                // chosen side.
                Branch = new DirectTrayRoute(new[] { start, start + f.Y * (Side * 1000) }, choice.Profile, 300, f.Z, "", "", "", choice.Spec, null, TrayInsertionPoint.Middle, main.CornerJoint, root.GraphicsMode);
                if (existing == null)
                {
                    Proposed = TrayNetworkMath.InsertSideBranch(root, mainRun, segment, position, Side, Branch);
                }
                else
                {
                    var original = n.Branches[existing.Value];
                    // Runs are copied into a new array so that the unchanged network n is not
                    // mutated when the branch's profile and spec are swapped.
                    var runs = n.Runs.ToArray();
                    runs[original.BranchRun] = runs[original.BranchRun] with { Profile = choice.Profile, Spec = choice.Spec };
                    Proposed = TrayNetworkMath.MoveSideBranch(root with { Network = n with { Runs = runs } }, existing.Value, position, Side);
                }
                // A new branch is read as the last entry of Branches; an edited branch keeps its
                // index.
                var creation = Proposed.Network.Branches[existing ?? Proposed.Network.Branches.Count - 1];
                var connection = creation.Attachment;
                // For a new branch, Branch is replaced by the run as stored in the proposed
                // network.
                if (existing == null) Branch = Proposed.Network.Runs[creation.BranchRun];
                preview.Show(TrayNetworkGeometry.Build(Proposed));
                // This is really the height difference, which is the top offset once bottoms
                // align; 80 mm on a 100 mm main gives -20.
                double bottomDelta = choice.Profile.HeightMm - main.Profile.HeightMm;
                // The signed format shows, for example, a 1.5 mm branch floor on a 1.0 mm main as
                // "+0.5".
                note.Text = $"Bottoms aligned · branch top {(bottomDelta >= 0 ? "+" : "")}{bottomDelta:G} mm relative to main top. Opening height: {Math.Min(choice.Profile.HeightMm, main.Profile.HeightMm):G} mm." + (bottomDelta > 0 ? " The branch extends above the main; its upper wires remain visible in the preview." : "") + (main.Spec.SheetBranch ? $" Floor thickness step: {choice.Profile.ThicknessMm - main.Profile.ThicknessMm:+0.###;-0.###;0} mm. Add another Branch on the opposite side for an aligned or offset crossing. BOM uses each stock article's straight metres." : "");
                // A null attachment means no connector article was found; otherwise its parameter
                // "B" gives the gap between the main's outside face and the start of the stock.
                note.Text += connection == null
                    ? (main.Spec.SheetBranch ? " No compatible saved ASNRE article: plain field opening." : " Field-cut stock connection; no fitting article.")
                    : $" ASNRE side connector: {connection.Article} · {connection.Description}. Stock starts {connection.Product.Parameters["B"]:G} mm beyond the main outside face; fitting counted separately.";
                // The error text is cleared only on success; the catch shows the exception message
                // and Accept stays disabled.
                error.Text = "";
                accept.IsEnabled = true;
            }
            catch (Exception ex) { error.Text = ex.Message; }
        }
    }
}
