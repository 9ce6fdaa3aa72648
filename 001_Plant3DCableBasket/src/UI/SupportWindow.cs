/*
 * A WPF dialog for choosing a support article from the library and setting how it is placed: mode,
 * insertion point, rotation, up direction, suspension rod lengths and tray side. It also shows a
 * live preview. The constructor builds the whole layout and wires three local functions.
 * RefreshFilter narrows the article list by family and search text, then calls UpdateChoice.
 * UpdateChoice rebuilds the mode list, syncs the datum, visibility and hint texts, and runs
 * Validated to feed the preview. Validated parses the inputs into a SupportPlacement and, when it
 * succeeds, copies the results into the public properties, which the caller reads after the dialog
 * returns true. A shared refreshing flag stops re-entry while controls are changed from code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Supports;

namespace Plant3DCableBasket.UI;

/// <summary>
/// The public properties have private setters and change only inside Validated. They hold the last
/// inputs that passed validation, both from preview refreshes and from the final apply.
/// </summary>
internal sealed class SupportWindow : Window
{
    internal SupportProduct    SelectedProduct { get; private set; }
    internal SupportDatum      Datum           { get; private set; }
    internal double            RotationDegrees { get; private set; }
    internal bool              PickUpDirection { get; private set; }
    internal SupportPlacementMode PlacementMode { get; private set; }
    /// <summary>
    /// True only when the Keep mode was validated. That mode is offered only when a saved placement
    /// was passed in.
    /// </summary>
    internal bool              KeepPosition    => PlacementMode == SupportPlacementMode.Keep;
    // Left/right follow the labels in the preview.
    internal double            LeftRodLengthMm  { get; private set; }
    /// <summary>
    /// When Same length is checked, this is parsed from the left text box, so it always equals
    /// LeftRodLengthMm.
    /// </summary>
    internal double            RightRodLengthMm { get; private set; }
    /// <summary>
    /// Set only for SuspendedBar models whose rod mode is the second entry, where roof heights are
    /// picked in the drawing.
    /// </summary>
    internal bool              PickRodTops      { get; private set; }
    // Opposite edge of the tray for the mounting plate.
    internal bool              FlipTraySide    { get; private set; }

    // placementError, if given, is shown in the error line until the next change.
    internal SupportWindow(SupportPlacement? saved = null, string? libraryRoot = null,
                           SupportWindow? restore = null, string? placementError = null)
    {
        // An invalid saved placement is rejected before any UI is built, so the dialog never opens
        // on bad saved data.
        saved?.Validate();
        Title = saved == null ? "Place Support" : "Edit Support";
        Width = 790; Height = 800; MinWidth = 650; MinHeight = 480;
        // The height limit is the work area minus 40, but never below 480. For example, a 400 px
        // work area still gives MaxHeight 480.
        const double minHeight = 480;
        var workArea = SystemParameters.WorkArea;
        MaxHeight = Math.Max(minHeight, workArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = SettingsStyle.Surface; Foreground = SettingsStyle.Ink;
        var root = new DockPanel { Margin = new Thickness(20), Background = SettingsStyle.Surface }; Content = root;
        var header = new StackPanel { Margin = new Thickness(0,0,0,8) };
        header.Children.Add(SettingsStyle.Text(Title, 22, bold: true));
        header.Children.Add(SettingsStyle.Text("Choose a model, set its placement, then review it in the drawing.", 13));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel { Margin = new Thickness(0,10,0,0) };
        // This single error line is written by the apply handler, by UpdateChoice's preview
        // validation and by placementError. UpdateChoice clears it on every change.
        var error = SettingsStyle.Text("");
        error.Name = "PlacementError";
        footer.Children.Add(error);
        var actions = new WrapPanel { Margin = new Thickness(0,6,0,0) };
        footer.Children.Add(actions);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var body = new StackPanel();
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        libraryRoot ??= SupportLibrary.Root;
        var loadProblems = new List<string>();
        // Read problems are collected through the callback and listed later instead of stopping
        // the dialog. Products from every family are flattened, and only those with
        // PlacementEnabled are kept.
        var visibleProducts = SupportLibrary.Read(libraryRoot, loadProblems.Add).SelectMany(f => f.Catalog.Products).Where(p => p.PlacementEnabled).ToList();
        // A restored window's selection wins over the saved placement's product, so reopening
        // after a failed pick keeps the user's last choice.
        SupportProduct? initial = restore?.SelectedProduct ?? saved?.Product;
        if (initial != null)
        {
            var snapshot = System.Text.Json.JsonSerializer.Serialize(initial);
            // Drop library entries identical to the initial snapshot so that
            // article is listed once, at the top.
            visibleProducts.RemoveAll(p => System.Text.Json.JsonSerializer.Serialize(p) == snapshot);
            // The initial object itself is inserted, not a library copy. The later ReferenceEquals
            // checks can then tell the saved snapshot apart from library entries.
            visibleProducts.Insert(0, initial);
        }
        // The suffix depends on the match. The same object as the saved product gets " · saved
        // version". Another entry with the saved Id gets " · library version" plus its version,
        // such as " · library version 3". Anything else gets no suffix.
        var choices = visibleProducts.Select(p => new ArticleChoice(p,
            p.Label + (ReferenceEquals(p, saved?.Product) ? " · saved version" :
                saved?.Product.Id == p.Id ? " · library version " + p.Version : ""))).ToArray();
        if (saved != null) body.Children.Add(SettingsStyle.Text("The saved article version stays selected. Choose a library version only when you want to update this support.", 12, SettingsStyle.Muted));
        if (loadProblems.Count > 0) body.Children.Add(SettingsStyle.Text(string.Join("\n", loadProblems), 12, SettingsStyle.Muted));
        body.Children.Add(SettingsStyle.Text("1. Support model", 15, bold: true));
        // Index 0 is the "All families" sentinel. The rest are the distinct family names in list
        // order, and RefreshFilter relies on index 0 meaning no family filter.
        var familyFilter = new ComboBox { Name = "SupportFamily", Padding = new Thickness(4), ItemsSource = new[] { "All families" }
            .Concat(visibleProducts.Select(p => p.FamilyName).Distinct()).ToArray(), SelectedIndex = 0 };
        var articleSearch = new TextBox { Name = "ArticleSearch", Padding = new Thickness(4), ToolTip = "Search all families by article number, EAN, manufacturer, material or dimensions." };
        var articleChoice = new ComboBox { Name = "SupportArticle", DisplayMemberPath = nameof(ArticleChoice.Label), Padding = new Thickness(4) };
        AddRow(body, "Family", familyFilter);
        AddRow(body, "Search all families", articleSearch);
        AddRow(body, "Article", articleChoice);
        var summary = SettingsStyle.Text(""); summary.Margin = new Thickness(0,8,0,4); body.Children.Add(summary);
        var preview = new SupportPreview { Name = "SupportModelPreview" }; body.Children.Add(preview);
        body.Children.Add(SettingsStyle.Text("Drag to rotate · scroll to zoom · double-click to reset. Orange marks the insertion point.", 11, SettingsStyle.Muted));
        body.Children.Add(SettingsStyle.Text("2. Placement", 15, bold: true));
        var modeChoice = new ComboBox
        {
            Name = "PlacementMode",
            DisplayMemberPath = nameof(ModeChoice.Label),
            SelectedValuePath = nameof(ModeChoice.Mode),
            Padding = new Thickness(4)
        };
        AddRow(body, "Place support", modeChoice);
        var placementHint = SettingsStyle.Text("", 12, SettingsStyle.Muted);
        placementHint.Name = "PlacementHint";
        body.Children.Add(placementHint);
        var flipSide = new CheckBox { Name = "FlipTraySide", Content = "Use the opposite tray side for the mounting plate",
            IsChecked = restore?.FlipTraySide ?? false, Margin = new Thickness(0,6,0,0) };
        body.Children.Add(flipSide);
        var datumChoice = new ComboBox { Name = "InsertionPoint",
            ItemsSource = new[] {
                new DatumChoice(SupportDatum.MountingFace, "Mounting face / arm root"),
                new DatumChoice(SupportDatum.BearingSurface, "Middle of upper surface"),
                new DatumChoice(SupportDatum.Centre, "Centre of arm")},
            DisplayMemberPath = nameof(DatumChoice.Label), SelectedValuePath = nameof(DatumChoice.Datum),
            SelectedValue = restore?.Datum ?? saved?.Datum ?? SupportDatum.BearingSurface, Padding = new Thickness(4) };
        var datumRow = AddRow(body, "Insertion point", datumChoice);
        var datumHint = SettingsStyle.Text("", 12, SettingsStyle.Muted); body.Children.Add(datumHint);
        var advancedStack = new StackPanel();
        // Starting values come from the restored window first, then the saved placement, then a
        // default. The same order is used by the other inputs below.
        var rotationBox = new TextBox { Name = "SupportRotation", Text = Format(restore?.RotationDegrees ?? saved?.RotationDegrees ?? 0), Padding = new Thickness(4),
            ToolTip = "Rotate the complete support around the arm direction. Positive values follow the right-hand rule." };
        // Index 1 means the up direction is picked in the drawing. Validated honours it only in
        // Manual mode.
        var orientation = new ComboBox { Name = "SupportOrientation", ItemsSource = new[] { "Use current UCS up", "Pick an up direction in the drawing" }, SelectedIndex = restore?.PickUpDirection == true ? 1 : 0, Padding = new Thickness(4) };
        AddRow(advancedStack, "Rotation around arm (°)", rotationBox);
        var upRow = AddRow(advancedStack, "Up direction", orientation);
        var advanced = new Expander { Name = "AdvancedPlacement", Header = "Advanced placement",
            Content = advancedStack, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(advanced);
        var rods = new StackPanel { Name = "SuspensionRods", Margin = new Thickness(0, 10, 0, 0) }; body.Children.Add(rods);
        rods.Children.Add(SettingsStyle.Text("Suspension rods", 15, bold: true));
        // Index 1 switches to picking roof heights. The length inputs are then hidden and the
        // preview uses lastLeft and lastRight.
        var rodMode = new ComboBox { Name = "RodHeightMode", ItemsSource = new[] { "Enter rod lengths", "Pick left and right roof heights in drawing" }, SelectedIndex = restore?.PickRodTops == true ? 1 : 0, Padding = new Thickness(4) };
        AddRow(rods, "Set rod heights", rodMode);
        var lengths = new StackPanel { Name = "RodLengthInputs" }; rods.Children.Add(lengths);
        // Checked when the starting left and right lengths are equal. Both default to 1000, so a
        // new placement starts with Same length checked.
        var same = new CheckBox { Name = "SameRodLengths", Content = "Same length for both rods", IsChecked = (restore?.LeftRodLengthMm ?? saved?.LeftRodLengthMm ?? 1000) == (restore?.RightRodLengthMm ?? saved?.RightRodLengthMm ?? 1000), Margin = new Thickness(0,8,0,0) }; lengths.Children.Add(same);
        var left = new TextBox { Name = "LeftRodLength", Text = Format(restore?.LeftRodLengthMm ?? saved?.LeftRodLengthMm ?? 1000), Padding = new Thickness(4) };
        var right = new TextBox { Name = "RightRodLength", Text = Format(restore?.RightRodLengthMm ?? saved?.RightRodLengthMm ?? 1000), Padding = new Thickness(4) };
        ToolTipService.SetShowOnDisabled(right, true);
        AddRow(lengths, "Left rod (mm)", left); AddRow(lengths, "Right rod (mm)", right);
        var rodPreviewHint = SettingsStyle.Text("Preview uses the last valid lengths until roof heights are picked.", 11, SettingsStyle.Muted);
        rods.Children.Add(rodPreviewHint);
        rods.Children.Add(SettingsStyle.Text("Left and right follow the labels in the preview. Roof picks set each height along its rod direction; review before applying.", 11, SettingsStyle.Muted));
        var details = SettingsStyle.Text("", 12, SettingsStyle.Muted); details.Name = "ArticleDetails"; body.Children.Add(new Expander { Header = "Article details and model limitations", Content = details, Margin = new Thickness(0,10,0,0) });
        body.Children.Add(new Expander { Header = "BOM and tray relationship", Content = SettingsStyle.Text("Supports are separate pieces with their exact article snapshots. Suspended bars include two modeled rods; rod lengths are not separate supplier article quantities. Other fasteners and accessories are separate. No tray centreline metres, spacing or load design is inferred. Supports remain independent when trays are edited or deleted.", 12, SettingsStyle.Muted) });
        body.Children.Add(SettingsStyle.Text("Support families share the CableTray library folder. Manage them from Sizes and BOM properties → Support families.", 11, SettingsStyle.Muted));
        // These last valid lengths are updated only when typed lengths parse. They stand in for
        // the preview while rod tops are being picked.
        double lastLeft = restore?.LeftRodLengthMm ?? saved?.LeftRodLengthMm ?? 1000;
        double lastRight = restore?.RightRodLengthMm ?? saved?.RightRodLengthMm ?? 1000;
        // Only InvalidDataException and ArgumentException from Validated are caught. Their message
        // is shown and the dialog stays open; any other exception propagates.
        var apply = SettingsStyle.Button("Select CableTray…", () => { try { Validated(); DialogResult = true; } catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { error.Text = ex.Message; } }, true);
        apply.Name = "ApplySupport";
        actions.Children.Add(apply);
        var cancel = SettingsStyle.Button("Cancel", () => DialogResult = false); cancel.IsCancel = true; actions.Children.Add(cancel);
        // refreshing guards against the SelectionChanged and TextChanged events raised when code
        // resets ItemsSource, SelectedValue or Text. previousProduct lets UpdateChoice notice a
        // change of model kind.
        bool refreshing = false; SupportProduct? previousProduct = null;
        // The datum chosen for non-tray modes is kept here, so switching to Tray mode and back
        // restores it.
        SupportDatum manualDatum = restore?.Datum ?? saved?.Datum ?? SupportDatum.BearingSurface;
        // Parses and range-checks every input and builds the placement. Only after value.Validate
        // succeeds does it write the properties, so a throw leaves them at their previous values.
        SupportPlacement Validated()
        {
            var choice = articleChoice.SelectedItem as ArticleChoice;
            if (choice == null) throw new InvalidDataException("Choose a support model. Clear the search or choose All families.");
            var product = choice.Product;
            product.Validate();
            var mode = (SupportPlacementMode)modeChoice.SelectedValue;
            bool model = product.ModelKind == "SuspendedBar";
            bool tray = mode == SupportPlacementMode.Tray;
            // Tray mode forces rotation to 0 and ignores the text box. Other modes accept -360000
            // to 360000 degrees.
            double rotation = tray ? 0 : SupportInput.Number(rotationBox.Text, "Rotation", -360_000, 360_000);
            // Non-SuspendedBar models keep the 1000 mm defaults, which the placement receives but
            // no rod input sets.
            double leftRod = 1000, rightRod = 1000;
            if (model && rodMode.SelectedIndex == 1)
            {
                // Tops are picked in the drawing; use the last valid values for the preview.
                leftRod = lastLeft;
                rightRod = lastRight;
            }
            else if (model)
            {
                leftRod = SupportInput.Number(left.Text, "Left rod length (mm)", 0.001, 1_000_000);
                // With Same length checked, the left text is parsed again under the right label,
                // so whatever is in the disabled right box is ignored.
                rightRod = SupportInput.Number(same.IsChecked == true ? left.Text : right.Text, "Right rod length (mm)", 0.001, 1_000_000);
                lastLeft = leftRod;
                lastRight = rightRod;
            }
            // In Tray mode the datum comes from the product geometry rather than the combo box.
            var datum = tray ? SupportGeometry.TrayDatum(product) : (SupportDatum)datumChoice.SelectedValue;
            // The new placement sits at the origin with the arm along +X and up along +Z. Its
            // datum, rotation and rod lengths are the only user-set parts.
            var candidate = new SupportPlacement(product, new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0), new TrayDisplayVector(0, 0, 1), datum, rotation, leftRod, rightRod);
            // Keep mode reconfigures the saved placement, so its drawing position and direction
            // carry over. Keep is listed only when saved is non-null.
            var value = mode == SupportPlacementMode.Keep && saved != null ? SupportGeometry.Reconfigure(saved, product, datum, rotation, leftRod, rightRod) : candidate;
            value.Validate();
            SelectedProduct = product; Datum = datum; RotationDegrees = rotation; PlacementMode = mode;
            LeftRodLengthMm = leftRod; RightRodLengthMm = rightRod;
            PickRodTops = model && rodMode.SelectedIndex == 1;
            PickUpDirection = mode == SupportPlacementMode.Manual && orientation.SelectedIndex == 1;
            // The opposite-side flag only applies to tray placement of models other than
            // SuspendedBar; in every other case it is forced false.
            FlipTraySide = tray && !model && flipSide.IsChecked == true;
            return value;
        }
        // Runs after every input change. The refreshing guard is needed because replacing the mode
        // list and setting the datum raise SelectionChanged, which would call back into this
        // method.
        void UpdateChoice()
        {
            if (refreshing) return;
            refreshing = true;
            try
            {
                error.Text = "";
                var choice = articleChoice.SelectedItem as ArticleChoice;
                var product = choice?.Product;
                bool model = product?.ModelKind == "SuspendedBar";
                var modes = new List<ModeChoice>();
                // Keep needs a saved placement and Tray needs a product, while Manual is always
                // added, so Manual is the fallback used below.
                if (saved != null) modes.Add(new ModeChoice(SupportPlacementMode.Keep, "Keep current placement"));
                if (product != null) modes.Add(new ModeChoice(SupportPlacementMode.Tray, "On CableTray — automatic underside placement"));
                modes.Add(new ModeChoice(SupportPlacementMode.Manual, "Manual placement — pick a point and direction"));
                // The mode is chosen in this order: current selection, restored mode, Keep if
                // saved, Tray if a product is chosen, else Manual. It is read before ItemsSource
                // is replaced. Example: Tray is selected and the search leaves no product, so Tray
                // is no longer listed and Manual is selected.
                var oldMode = modeChoice.SelectedValue is SupportPlacementMode old ? old :
                    restore?.PlacementMode ?? (saved != null ? SupportPlacementMode.Keep :
                        product != null ? SupportPlacementMode.Tray : SupportPlacementMode.Manual);
                modeChoice.ItemsSource = modes;
                modeChoice.SelectedValue = modes.Any(m => m.Mode == oldMode) ? oldMode : SupportPlacementMode.Manual;
                var mode = (SupportPlacementMode)modeChoice.SelectedValue;
                bool tray = mode == SupportPlacementMode.Tray;
                // In Tray mode the combo shows the geometry's datum without changing manualDatum.
                if (tray && product != null) datumChoice.SelectedValue = SupportGeometry.TrayDatum(product);
                else
                {
                    // Non-tray modes remember their datum. A new default is adopted only
                    // when the model kind changes on a new placement.
                    if (previousProduct?.ModelKind != product?.ModelKind && saved == null && restore == null)
                        manualDatum = model ? SupportDatum.BearingSurface : SupportDatum.MountingFace;
                    datumChoice.SelectedValue = manualDatum;
                }
                previousProduct = product;
                datumRow.Visibility = datumHint.Visibility = tray ? Visibility.Collapsed : Visibility.Visible;
                advanced.Visibility = tray ? Visibility.Collapsed : Visibility.Visible;
                // The up-direction row appears only in Manual mode, matching the PickUpDirection
                // rule in Validated.
                upRow.Visibility = (SupportPlacementMode)modeChoice.SelectedValue == SupportPlacementMode.Manual ? Visibility.Visible : Visibility.Collapsed;
                rods.Visibility = model ? Visibility.Visible : Visibility.Collapsed;
                flipSide.Visibility = tray && !model ? Visibility.Visible : Visibility.Collapsed;
                lengths.Visibility = rodMode.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
                rodPreviewHint.Visibility = rodMode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
                right.IsEnabled = same.IsChecked != true;
                right.ToolTip = same.IsChecked == true ? "Follows the left rod length while Same length is selected." :
                    "Length of the rod labeled Right rod in the preview.";
                // Mirroring the text raises TextChanged, and that nested UpdateChoice returns at
                // once because refreshing is set.
                if (same.IsChecked == true) right.Text = left.Text;
                placementHint.Text = tray ?
                    (model ? "Select a straight segment of a toolkit CableTray. The bar is centred underneath it and follows the tray orientation. Insertion point: middle of upper surface; rotation: 0°." :
                        (flipSide.IsChecked == true ? "The plate uses the opposite edge from your click. " : "Click the tray edge nearest the wall; the plate uses that edge. ") +
                        "The arm extends underneath the tray and follows its orientation; rotation: 0°. Check actual wall position and mounting fit; no wall is detected.") :
                    mode == SupportPlacementMode.Keep ? "Keep the saved position and direction. Changing only the insertion point keeps the model in place. Article sizes and rotation can change its shape." :
                    "Pick the orange insertion point, then the arm direction. Use object snaps on your model. Up follows the current UCS unless changed below.";
                datumHint.Text = "Insertion point = the part of the support that meets your picked point. " + SupportGeometry.DatumLabel((SupportDatum)datumChoice.SelectedValue) + ".";
                apply.Content = tray ? "Select CableTray…" : mode == SupportPlacementMode.Keep ? "Review changes…" : "Pick placement…";
                // With no product, apply is disabled and the early return skips validation. The
                // finally block still clears refreshing.
                apply.IsEnabled = product != null;
                if (product == null)
                {
                    summary.Text = "No matching models. Clear the search or choose All families.";
                    details.Text = "No matching models."; preview.Show(null); return;
                }
                summary.Text = $"{product.Manufacturer} · {product.DimensionText} · {product.Material}";
                // An empty EAN shows as "not published". The origin line says Saved snapshot only
                // for the very object from the saved placement.
                details.Text = $"{product.Description}\nItem {product.ArticleNumber} · EAN {(product.Ean.Length == 0 ? "not published" : product.Ean)}\n{product.CompatibilityText}\n{product.GeometryNotes}\n{(ReferenceEquals(product, saved?.Product) ? "Saved snapshot" : "Library")} · version {product.Version}\nSource SHA-256 {product.SourceSha256}" +
                    (product.SourceWarnings != null && product.SourceWarnings.Count > 0 ? "\n" + string.Join("\n", product.SourceWarnings) : "") +
                    "\nSimplified model. Check actual fit and loads; fasteners are separate articles.";
                try
                {
                    // This preview validation also updates the public properties, which the next
                    // line reads.
                    var value = Validated();
                    // For the preview, a copy of the saved placement is moved to the origin with
                    // standard axes. The model is shown in its own frame rather than at its
                    // drawing position.
                    if (KeepPosition && saved != null)
                        value = SupportGeometry.Reconfigure(saved with { Anchor = new TrayDisplayVector(0,0,0), Axis = new TrayDisplayVector(1,0,0), Up = new TrayDisplayVector(0,0,1) }, product, Datum, RotationDegrees, LeftRodLengthMm, RightRodLengthMm);
                    preview.Show(value);
                }
                catch (InvalidDataException ex) { preview.Show(null); error.Text = ex.Message; apply.IsEnabled = false; }
            }
            finally { refreshing = false; }
        }
        // Filters the article list, then hands over to UpdateChoice once the guard is released.
        void RefreshFilter()
        {
            if (refreshing) return;
            refreshing = true;
            try
            {
                var selected = articleChoice.SelectedItem as ArticleChoice;
                string query = articleSearch.Text.Trim();
                // Typing a search resets the family filter to All. The SelectionChanged this
                // raises returns early because refreshing is set.
                if (query.Length > 0 && familyFilter.SelectedIndex != 0) familyFilter.SelectedIndex = 0;
                bool family(ArticleChoice c) => familyFilter.SelectedIndex == 0 || c.Product.FamilyName == familyFilter.SelectedItem as string;
                // An empty query matches everything. Otherwise label, EAN, manufacturer and
                // dimension text are joined with spaces and searched case-insensitively in the
                // current culture.
                bool any(ArticleChoice c) => query.Length == 0 ||
                    (c.Product.Label + " " + c.Product.Ean + " " + c.Product.Manufacturer + " " + c.Product.DimensionText)
                        .Contains(query, StringComparison.CurrentCultureIgnoreCase);
                var filtered = choices.Where(c => family(c) && any(c)).ToArray();
                articleChoice.ItemsSource = filtered;
                // Keeps the current selection if it survived the filter; otherwise picks the
                // initial product's entry, then the first entry. An empty list leaves the
                // selection null.
                articleChoice.SelectedItem = selected != null && filtered.Contains(selected) ? selected :
                    filtered.FirstOrDefault(c => ReferenceEquals(c.Product, initial)) ?? filtered.FirstOrDefault();
            }
            finally { refreshing = false; }
            // Called after the finally block, because with refreshing still set UpdateChoice would
            // return without doing anything.
            UpdateChoice();
        }
        familyFilter.SelectionChanged += (_, _) => RefreshFilter();
        articleSearch.TextChanged += (_, _) => RefreshFilter();
        articleChoice.SelectionChanged += (_,_) => UpdateChoice(); modeChoice.SelectionChanged += (_,_) => UpdateChoice();
        // Only datum changes made by the user are stored in manualDatum. Changes that UpdateChoice
        // makes while refreshing are ignored here.
        datumChoice.SelectionChanged += (_,_) => { if (!refreshing) { manualDatum = (SupportDatum)datumChoice.SelectedValue; UpdateChoice(); } };
        rotationBox.TextChanged += (_,_) => UpdateChoice(); orientation.SelectionChanged += (_,_) => UpdateChoice();
        left.TextChanged += (_,_) => UpdateChoice(); right.TextChanged += (_,_) => UpdateChoice();
        same.Checked += (_,_) => UpdateChoice(); same.Unchecked += (_,_) => UpdateChoice(); rodMode.SelectionChanged += (_,_) => UpdateChoice();
        flipSide.Checked += (_,_) => UpdateChoice(); flipSide.Unchecked += (_,_) => UpdateChoice();
        // The first refresh fills the article list, chooses the starting selection and runs the
        // first UpdateChoice.
        RefreshFilter();
        // Set after the first refresh, because UpdateChoice clears the error line and would
        // otherwise wipe this message.
        if (placementError != null) error.Text = placementError;
    }

    /// <summary>
    /// Uses the invariant culture and "G", so 1000 becomes "1000" and 12.5 becomes "12.5" whatever
    /// the user's culture.
    /// </summary>
    private static string Format(double value) => value.ToString("G", CultureInfo.InvariantCulture);
    /// <summary>
    /// Places a 170-px label column beside the control in the remaining width. It returns the grid
    /// so callers can hide the whole row.
    /// </summary>
    private static Grid AddRow(Panel panel, string label, Control control)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var text = SettingsStyle.Text(label, 13); text.VerticalAlignment = VerticalAlignment.Center; grid.Children.Add(text);
        Grid.SetColumn(control, 1); grid.Children.Add(control); panel.Children.Add(grid); return grid;
    }

    // Catalog product with the name shown in the picker.
    internal sealed record ArticleChoice(SupportProduct Product, string Label);
    /// <summary>
    /// DisplayMemberPath and SelectedValuePath in the combo boxes bind to these record properties
    /// by name.
    /// </summary>
    private sealed record ModeChoice(SupportPlacementMode Mode, string Label);
    private sealed record DatumChoice(SupportDatum Datum, string Label);
}
