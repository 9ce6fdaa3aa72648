/*
 * A modal WPF dialog in which the user picks a tray category, product series, size, opening
 * direction, insertion point and graphics mode, and then an action; callers read the result from
 * the public properties after DialogResult is set. The main constructor builds every control and
 * wires local functions that share captured state: a category change runs UpdateRoute, which fills
 * the series list and calls LoadSpec, which fills the size list through RefreshParts and then
 * UpdatePreview, which rebuilds the 3D preview list and the fitting summary. Two flags,
 * initializing and updatingChoices, stop selection events from re-entering this chain while lists
 * are refilled. Colours follow the AutoCAD COLORTHEME system variable and are swapped live while
 * the window is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.UI;

internal sealed class DirectTrayWindow : Window
{
    /// <summary>
    /// Set only when a non-support action button is pressed with a size selected; until then, and
    /// after the Supports path, it holds null despite the non-nullable type.
    /// </summary>
    internal DirectTraySpecChoice SelectedChoice { get; private set; } = null!;
    /// <summary>
    /// Holds the action string of the pressed button, for example "Straight", "Remove", "Corner",
    /// or "Supports" when the Supports category was chosen; stays empty when the dialog is
    /// cancelled.
    /// </summary>
    internal string Action { get; private set; } = "";
    /// <summary>
    /// Index into the four opening arrows (up, right, down, left), so 0 to 3 once the list is
    /// filled in the constructor.
    /// </summary>
    internal int Roll => opening.SelectedIndex;
    /// <summary>
    /// Unboxes the combo's selected enum value; the constructor always selects an item, so this is
    /// only meaningful after construction.
    /// </summary>
    internal TrayInsertionPoint InsertionPoint => (TrayInsertionPoint)insertion.SelectedItem!;
    /// <summary>
    /// LocalSection and UpdatePreview read this while building geometry, so graphics must have a
    /// selection before either runs.
    /// </summary>
    internal TrayGraphicsMode GraphicsMode => (TrayGraphicsMode)graphics.SelectedItem!;
    private readonly ComboBox opening = new() { MinWidth = 120, Height = 32 };
    private readonly ComboBox insertion = new() { MinWidth = 120, Height = 32 };
    private readonly ComboBox graphics = new() { MinWidth = 120, Height = 32 };
    /// <summary>
    /// Implicit styles for the dialog's text boxes, buttons, combo boxes and tooltips; every colour
    /// is a DynamicResource key that ApplyAutoCadTheme fills, so a theme change recolours existing
    /// controls without re-parsing.
    /// </summary>
    private const string ControlStyles = """
        <ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Style TargetType="TextBox">
            <Setter Property="Foreground" Value="{DynamicResource TrayText}"/><Setter Property="Background" Value="{DynamicResource TrayChrome}"/>
            <Setter Property="CaretBrush" Value="{DynamicResource TrayText}"/><Setter Property="SelectionBrush" Value="{DynamicResource TrayPressed}"/>
            <Setter Property="BorderBrush" Value="{DynamicResource TrayBorder}"/><Setter Property="BorderThickness" Value="1"/>
            <Setter Property="MinHeight" Value="30"/>
            <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="TextBox">
              <Border x:Name="Surface" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}">
                <ScrollViewer x:Name="PART_ContentHost" Margin="{TemplateBinding Padding}"/>
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsKeyboardFocusWithin" Value="True"><Setter TargetName="Surface" Property="BorderBrush" Value="{DynamicResource TrayFocus}"/></Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4"/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate></Setter.Value></Setter>
          </Style>
          <Style TargetType="Button">
            <Setter Property="Foreground" Value="{DynamicResource TrayText}"/><Setter Property="Background" Value="{DynamicResource TrayChrome}"/>
            <Setter Property="BorderBrush" Value="{DynamicResource TrayBorder}"/><Setter Property="BorderThickness" Value="1"/>
            <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
              <Border x:Name="Surface" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}">
                <ContentPresenter Margin="{TemplateBinding Padding}" HorizontalAlignment="Center" VerticalAlignment="Center"/>
              </Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Surface" Property="Background" Value="{DynamicResource TrayHover}"/></Trigger>
                <Trigger Property="IsPressed" Value="True"><Setter TargetName="Surface" Property="Background" Value="{DynamicResource TrayPressed}"/></Trigger>
                <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Surface" Property="BorderBrush" Value="{DynamicResource TrayFocus}"/></Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4"/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate></Setter.Value></Setter>
          </Style>
          <Style TargetType="ComboBoxItem">
            <Setter Property="Foreground" Value="{DynamicResource TrayText}"/><Setter Property="Padding" Value="6,5"/>
            <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBoxItem">
              <Border x:Name="Surface" Background="Transparent"><ContentPresenter Margin="{TemplateBinding Padding}"/></Border>
              <ControlTemplate.Triggers>
                <Trigger Property="IsHighlighted" Value="True"><Setter TargetName="Surface" Property="Background" Value="{DynamicResource TrayHover}"/></Trigger>
                <Trigger Property="IsSelected" Value="True"><Setter TargetName="Surface" Property="Background" Value="{DynamicResource TrayPressed}"/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate></Setter.Value></Setter>
          </Style>
          <Style TargetType="ComboBox">
            <Setter Property="Foreground" Value="{DynamicResource TrayText}"/><Setter Property="MinHeight" Value="30"/>
            <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="ComboBox">
              <Grid>
                <ToggleButton Focusable="False" IsChecked="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}">
                  <ToggleButton.Template><ControlTemplate TargetType="ToggleButton">
                    <Border Background="{DynamicResource TrayChrome}" BorderBrush="{DynamicResource TrayBorder}" BorderThickness="1">
                      <TextBlock Text="⌄" Foreground="{DynamicResource TrayMuted}" HorizontalAlignment="Right" Margin="0,0,6,0" VerticalAlignment="Center"/>
                    </Border>
                  </ControlTemplate></ToggleButton.Template>
                </ToggleButton>
                <ContentPresenter Content="{TemplateBinding SelectionBoxItem}" ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}" Margin="6,3,22,3" VerticalAlignment="Center" IsHitTestVisible="False" ClipToBounds="True"/>
                <Popup x:Name="PART_Popup" IsOpen="{TemplateBinding IsDropDownOpen}" Placement="Bottom" AllowsTransparency="True" Focusable="False">
                  <Border Background="{DynamicResource TrayChrome}" BorderBrush="{DynamicResource TrayBorder}" BorderThickness="1" MinWidth="{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}">
                    <ScrollViewer MaxHeight="240"><ItemsPresenter/></ScrollViewer>
                  </Border>
                </Popup>
              </Grid>
              <ControlTemplate.Triggers><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4"/></Trigger></ControlTemplate.Triggers>
            </ControlTemplate></Setter.Value></Setter>
          </Style>
          <Style TargetType="ToolTip">
            <Setter Property="Foreground" Value="{DynamicResource TrayText}"/><Setter Property="Background" Value="{DynamicResource TrayChrome}"/>
            <Setter Property="BorderBrush" Value="{DynamicResource TrayBorder}"/><Setter Property="MaxWidth" Value="440"/>
            <Setter Property="ContentTemplate"><Setter.Value><DataTemplate><TextBlock Text="{Binding}" TextWrapping="Wrap"/></DataTemplate></Setter.Value></Setter>
          </Style>
        </ResourceDictionary>
        """;

    /// <summary>
    /// The form the commands call: the series list and loader, the series and straight to restore,
    /// the starting insertion point and graphics mode.
    /// </summary>
    internal DirectTrayWindow(
        IReadOnlyList<string> specs,
        Func<string, IReadOnlyList<DirectTraySpecChoice>> load,
        string? previousSpec,
        string? previousStraightGuid,
        bool edit,
        TrayInsertionPoint insertionPoint,
        string? initialTitle,
        Action? openLibrary,
        bool heightOnly,
        TrayGraphicsMode graphicsMode,
        Func<IReadOnlyList<DirectTraySpecChoice>>? installSupplied)
        : this(specs, edit, openLibrary, load, heightOnly, installSupplied, initialTitle, null, previousStraightGuid, previousSpec)
    {
        // The chained constructor has already selected Middle and the first graphics mode and run
        // UpdateRoute; these assignments then fire the selection handlers, which redraw the
        // section diagram and rebuild the preview with the caller's values.
        insertion.SelectedItem = insertionPoint;
        graphics.SelectedItem = graphicsMode;
    }

    /// <summary>
    /// Builds the whole dialog. Parameters specs and load are captured by the local functions and
    /// may be reassigned by the install button, so every later lookup sees the replacement series
    /// list.
    /// </summary>
    internal DirectTrayWindow(
        IReadOnlyList<string> specs,
        bool edit,
        Action? openLibrary,
        Func<string, IReadOnlyList<DirectTraySpecChoice>> load,
        bool heightOnly = false,
        Func<IReadOnlyList<DirectTraySpecChoice>>? installSupplied = null,
        string? initialTitle = null,
        string? initialInstructions = null,
        string? previousStraightGuid = null,
        string? previousSpec = null)
    {
        // The styles are merged before any brush exists; this works because they use dynamic
        // references that resolve once ApplyAutoCadTheme adds the keys.
        Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(ControlStyles));
        ApplyAutoCadTheme();
        SetResourceReference(BackgroundProperty, "TrayBackground");
        // The handler is attached to a static AutoCAD event on Loaded and detached on Closed, so a
        // closed window is no longer held by the event or asked to recolour.
        Loaded += (_, _) => Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += ThemeChanged;
        Closed += (_, _) => Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= ThemeChanged;
        // Callers that pass no title or instructions get these defaults; the Supports category
        // swaps them temporarily and UpdateRoute restores them.
        var routeTitle = initialTitle ?? "Choose Tray Size";
        var routeInstructions = initialInstructions ?? "Click a mounting face, choose width then height, then use height handles afterwards.";

        var search = new TextBox { Width = 180, Height = 32 };
        var part = new ComboBox { MinWidth = 245, Height = 32, MaxDropDownHeight = 150 };
        // Sizes of the current series that belong to the chosen category; RefreshParts filters
        // this list by the search text without calling load again.
        IReadOnlyList<DirectTraySpecChoice> available = [];

        const string ArrowUp = "↑", ArrowRight = "→", ArrowDown = "↓", ArrowLeft = "←";
        var rolls = new[] { ArrowUp, ArrowRight, ArrowDown, ArrowLeft };
        // Shows the chosen opening arrow and reference point as text beside the drawn section.
        var openingDiagram = Text("");
        var sectionDiagram = new Canvas { Width = 300, Height = 110, ClipToBounds = true };

        var fitting = new ComboBox { MinWidth = 300, Height = 32, MaxDropDownHeight = 220 };
        var preview = new TrayProductPreview { Width = 300, Height = 210, Margin = new Thickness(0, 10, 0, 0) };
        var fittingStatus = Text("", 12, true);

        var category = new ComboBox
        {
            MinWidth = 240,
            Height = 32,
            ItemsSource = new[] { "Wire Mesh Trays", "Cable Trays", "Cable Ladders", "Supports" },
        };
        // Every button made by AddAction; they are enabled together when a size is selected and
        // disabled on errors, and actions[0] is always the main Draw/Apply button.
        var actions = new List<Button>();
        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var previewHelp = Text("", 12, true);
        var error = Text("", 12, true);
        error.SetResourceReference(ForegroundProperty, "TrayError");
        // True while LoadSpec refills the size list, so the part selection handler does not
        // rebuild the preview for each intermediate selection.
        var updatingChoices = false;
        var notice = Text("");
        // True while UpdateRoute assigns the series list and its selection, so the series and
        // category handlers do not start a second load.
        var initializing = false;
        var spec = new ComboBox { MinWidth = 240, Height = 32, MaxDropDownHeight = 140 };
        var heading = new TextBlock
        {
            Text = routeTitle,
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        heading.SetResourceReference(ForegroundProperty, "TrayText");
        var instructions = Text(routeInstructions);
        var categoryHelp = Text("");
        // Stays empty until the layout is built near the end of the constructor; UpdateRoute
        // toggles these controls to hide everything route-specific for Supports.
        UIElement[] routeControls = [];
        var supportHint = Text(
            "Choose a support article, then place it on model geometry.\nProvider: walls and surfaces. Double-click placed supports to move, rotate or delete.");
        // Stays null when no supplied-series installer was passed, and every use checks for that.
        Button? installButton = null;
        var panel = new StackPanel { Margin = new Thickness(18), Width = 500 };

        // Filters the loaded sizes by a case-insensitive substring of their label; an empty or
        // blank search shows all. Outside edit mode the first match is selected, or none when
        // nothing matches, while edit mode leaves the choice to the user.
        void RefreshParts()
        {
            var query = search.Text.Trim();
            part.ItemsSource = available
                .Where(c => query.Length == 0 || c.Label.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
            if (!edit) part.SelectedIndex = part.Items.Count > 0 ? 0 : -1;
        }

        // Draws one thick steel-blue segment on the section canvas, in canvas units before the
        // rotation applied at the end of LocalSection.
        void LocalLine(double x1, double y1, double x2, double y2)
        {
            sectionDiagram.Children.Add(new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = System.Windows.Media.Brushes.SteelBlue,
                StrokeThickness = 5,
            });
        }

        // Redraws the cross-section sketch: two side walls at x=55 and x=205 between y=25 and
        // y=85, a bottom and a top chosen by graphics mode and profile, five clickable insertion
        // markers, and a rotation for the opening.
        void LocalSection()
        {
            // Math.Max guards the brief state where the opening list has no selection and
            // SelectedIndex is -1.
            openingDiagram.Text = $"Opening: {rolls[Math.Max(0, opening.SelectedIndex)]}   Reference: {insertion.SelectedItem}";
            sectionDiagram.Children.Clear();

            LocalLine(55, 25, 55, 85);
            LocalLine(205, 85, 205, 25);
            // The bottom line is drawn in lightweight mode, with no size selected, or when the
            // selected profile has no ladder, so a ladder in the default mode shows only its
            // walls.
            if (GraphicsMode == TrayGraphicsMode.Lightweight
                || part.SelectedItem is not DirectTraySpecChoice lightweightSelected
                || lightweightSelected.Profile.Ladder is null)
                LocalLine(55, 85, 205, 85);
            // The top line appears only in the enum's default graphics mode and for profiles
            // marked Closed.
            if (GraphicsMode == default
                && part.SelectedItem is DirectTraySpecChoice closedSelected
                && closedSelected.Profile.Closed)
                LocalLine(55, 25, 205, 25);
            // Each tuple is an insertion point and its marker centre on the canvas, for example
            // Bottom at (130, 85), the middle of the bottom line.
            foreach (var point in new[]
            {
                (TrayInsertionPoint.Middle, 130.0, 55.0),
                (TrayInsertionPoint.Bottom, 130.0, 85.0),
                (TrayInsertionPoint.Top, 130.0, 25.0),
                (TrayInsertionPoint.Left, 55.0, 55.0),
                (TrayInsertionPoint.Right, 205.0, 55.0),
            })
            {
                // The marker for the current insertion point is orange and the others light blue;
                // the tooltip shows the enum name.
                var marker = new Ellipse
                {
                    Width = 12,
                    Height = 12,
                    Fill = insertion.SelectedItem is TrayInsertionPoint selectedPoint && selectedPoint == point.Item1
                        ? System.Windows.Media.Brushes.Orange
                        : System.Windows.Media.Brushes.LightSteelBlue,
                    ToolTip = point.Item1,
                };
                // The 12-unit ellipse is shifted by half its size so its centre sits on the listed
                // point.
                Canvas.SetLeft(marker, point.Item2 - 6);
                Canvas.SetTop(marker, point.Item3 - 6);
                // Clicking a marker changes the insertion combo, whose handler calls LocalSection
                // again and recolours the markers.
                marker.MouseLeftButtonDown += (_, _) => insertion.SelectedItem = point.Item1;
                sectionDiagram.Children.Add(marker);
            }
            sectionDiagram.RenderTransformOrigin = new Point(0.5, 0.5);
            var transforms = new TransformGroup();
            // Index 1 (right) and 3 (left) rotate the sketch by 90 and 270 degrees and shrink it
            // to 0.65; for example index 1 gives 0.65 scale and a 90-degree turn about the canvas
            // centre.
            var scale = opening.SelectedIndex % 2 == 1 ? 0.65 : 1.0;
            transforms.Children.Add(new ScaleTransform(scale, scale));
            transforms.Children.Add(new RotateTransform(Math.Max(0, opening.SelectedIndex) * 90));
            sectionDiagram.RenderTransform = transforms;
        }

        // Handles every action button. In the Supports category it closes the dialog with Action
        // "Supports" and no size; otherwise it does nothing until a size is selected, then stores
        // the size and action and closes with a true result.
        void ChooseSupportCategory(string action)
        {
            if (category.SelectedItem as string == "Supports")
            {
                Action = "Supports";
                DialogResult = true;
                return;
            }
            if (part.SelectedItem is not DirectTraySpecChoice selected) return;
            SelectedChoice = selected;
            Action = action;
            DialogResult = true;
        }

        void AddAction(string text, string action, bool primary = false)
        {
            var button = Button(text, () => ChooseSupportCategory(action), primary);
            // New buttons start disabled; UpdatePreview enables them once a size is selected.
            button.IsEnabled = false;
            actions.Add(button);
            buttons.Children.Add(button);
        }

        // Rebuilds the preview choices and the fitting summary for the selected size. Choices are
        // built as deferred face builders so only the chosen preview is meshed, and the preview
        // the user was looking at is reselected by label when it still exists.
        void UpdatePreview()
        {
            // Captured before ItemsSource is replaced, because replacing it clears the current
            // selection.
            var previousPreview = (fitting.SelectedItem as PreviewChoice)?.Label;
            var selected = part.SelectedItem as DirectTraySpecChoice;
            preview.Visibility = selected is null ? Visibility.Collapsed : Visibility.Visible;
            foreach (var action in actions) action.IsEnabled = selected is not null;
            if (selected is null)
            {
                // Distinguishes a search that matched nothing from having nothing chosen yet, so
                // the hint says which to fix.
                previewHelp.Text = search.Text.Trim().Length > 0 && part.Items.Count == 0
                    ? "No matching sizes. Clear the search or enter a different width, height or item number."
                    : "Choose a product series and dimension to see the 3D preview.";
                preview.Show([]);
                fitting.ItemsSource = null;
                fittingStatus.Text = "";
                return;
            }
            if (selected is not null)
            {
                error.Text = "";
                LocalSection();
                try
                {
                    // The straight sample is at least 500 mm long, or twice the width when wider;
                    // for example a 400 mm wide profile gives an 800 mm run.
                    var previewLength = Math.Max(500.0, selected.Profile.WidthMm * 2);
                    var straight = new DirectTrayRoute([
                            new TrayDisplayVector(0, 0, 0),
                            new TrayDisplayVector(previewLength, 0, 0),
                        ], selected.Profile, 300, new TrayDisplayVector(0, 0, 1), "", "", "",
                        selected.Spec, null, TrayInsertionPoint.Middle, TrayCornerJoint.Overlap,
                        GraphicsMode);
                    // The straight is meshed at once rather than lazily, so a failing profile or
                    // spec is caught below and disables the action buttons.
                    var straightFaces = TrayNetworkGeometry.Build(straight);
                    var choices = new List<PreviewChoice> { new("Straight", () => straightFaces) };
                    preview.Show(choices[0].Faces());
                    previewHelp.Text =
                        $"{selected.Profile.WidthMm:G} × {selected.Profile.HeightMm:G} mm · drag to rotate · scroll to zoom · double-click to reset";

                    // One preview per bend article: vertical bends pass 1 for direction 0 and -1
                    // otherwise with a horizontal flag of 0, while horizontal bends pass 0 and 1.
                    foreach (var bend in selected.Spec.Bends)
                    {
                        var shape = new TrayFittingShape(
                            new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0),
                            new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1),
                            bend.Radius, bend.AngleDegrees * Math.PI / 180.0, bend.Collar,
                            bend.Vertical ? (bend.Direction == 0 ? 1 : -1) : 0, bend.Vertical ? 0 : 1);
                        choices.Add(new($"{(bend.Vertical ? (bend.Direction == 0 ? "Up" : "Down") : "Horizontal")} {bend.AngleDegrees:G}° · R{bend.Radius:G} · {bend.Part.Article}",
                            () => TrayRoutePreviewMesh.Build(selected.Profile,
                                new DirectTrayPlan([], [shape], [bend.Part]), GraphicsMode)));
                    }
                    // When stock corners are allowed, mitered sample corners are offered for each
                    // direction and for 45 and 90 degrees that have no matching bend article.
                    if (selected.Spec.AllowsStockCorners && !selected.Spec.StraightOverlap)
                        foreach (var (normal, label, vertical, direction) in new[]
                        {
                            (new TrayDisplayVector(0, 1, 0), "Left", false, 0),
                            (new TrayDisplayVector(0, -1, 0), "Right", false, 0),
                            (new TrayDisplayVector(0, 0, 1), "Up", true, 0),
                            (new TrayDisplayVector(0, 0, -1), "Down", true, 1),
                        })
                        foreach (var degrees in new[] { 45.0, 90.0 })
                        {
                            // A horizontal bend at the same angle suppresses both Left and Right,
                            // while vertical bends only suppress their own direction (0 for Up, 1
                            // for Down); angles compare within 1e-6 degrees.
                            if (selected.Spec.Bends.Any(b => b.Vertical == vertical &&
                                    (!vertical || b.Direction == direction) &&
                                    Math.Abs(b.AngleDegrees - degrees) < 0.000001)) continue;
                            var span = degrees * Math.PI / 180.0;
                            // Each corner leg is at least 1000 mm, or twice the width if larger.
                            var leg = Math.Max(1000.0, selected.Profile.WidthMm * 2);
                            // The second leg turns by the angle towards the normal; for leg 1000
                            // and 90 degrees Left the end is (1000, 1000, 0), and at 45 degrees it
                            // is about (1707.1, 707.1, 0).
                            var end = new TrayDisplayVector(leg + leg * Math.Cos(span), 0, 0) +
                                normal * (leg * Math.Sin(span));
                            var corner = new DirectTrayRoute([
                                new TrayDisplayVector(0, 0, 0),
                                new TrayDisplayVector(leg, 0, 0),
                                end,
                            ], selected.Profile, 300, new TrayDisplayVector(0, 0, 1), "", "", "",
                                selected.Spec, null, TrayInsertionPoint.Middle, TrayCornerJoint.Miter,
                                GraphicsMode);
                            choices.Add(new($"{label} {degrees:G}° · stock miter · no fitting article",
                                () => TrayNetworkGeometry.Build(corner)));
                        }
                    // A series whose straight has no product model gets no junction previews, and
                    // the summary then counts zero of each kind.
                    var junctions = selected.Spec.Straight.Product is null
                        ? Array.Empty<TrayJunctionDefinition>()
                        : TrayLibraryCatalog.Junctions(selected);
                    // Overlap-style definitions take their label from the junction catalog; others
                    // show the kind, article and branch width, falling back to the outlet profile
                    // when no branch profile is set.
                    foreach (var definition in junctions)
                        choices.Add(new(definition.StraightOverlap
                                ? TrayJunctionCatalog.Label(definition)
                                : $"{(definition.Kind == TrayJunctionKind.Cross ? "Cross — four-way (+)" : definition.Kind.ToString())} · {definition.Part.Article} · side/outlet {(definition.BranchProfile ?? definition.OutletProfile!).WidthMm} mm",
                            () => GraphicsMode == TrayGraphicsMode.Lightweight
                                ? TrayLightweightGeometry.Junction(new TrayJunction(definition,
                                    new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0),
                                    new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1)))
                                : TrayJunctionGeometry.Build(new TrayJunction(definition,
                                    new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0),
                                    new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1)))));
                    // Counts the documented side attachments found so the summary can report them.
                    int sideAttachments = 0;
                    if (selected.Spec.SheetBranch && selected.Spec.LibraryProducts is not null)
                        foreach (var branch in TrayLibraryCatalog.Resolve(selected.Spec.LibraryProducts))
                        {
                            var attachment = TrayLibraryCatalog.SideAttachment(
                                selected.Spec, branch.Profile, branch.Spec);
                            // Branch series without a matching attachment for this main size are
                            // skipped and not counted.
                            if (attachment is null) continue;
                            sideAttachments++;
                            var branchProfile = branch.Profile;
                            choices.Add(new(
                                $"Branch attachment · ASNRE · {attachment.Article} · {branchProfile.WidthMm:G} mm",
                                () => SheetTraySideAttachmentGeometry.Local(
                                    selected.Profile, branchProfile, attachment, GraphicsMode)));
                        }
                    fitting.ItemsSource = choices;
                    // FindIndex returns -1 when the previous label is gone, which Math.Max turns
                    // into 0, the straight preview.
                    fitting.SelectedIndex = Math.Max(0, choices.FindIndex(c => c.Label == previousPreview));
                    // Lists the bend articles of one kind, filtered by direction when one is
                    // given; with none it reports stock miters when allowed and "none" otherwise.
                    string Summary(bool vertical, int? direction = null)
                    {
                        var items = string.Join(", ", selected.Spec.Bends
                            .Where(b => b.Vertical == vertical &&
                                (direction is null || b.Direction == direction))
                            .Select(b => $"{b.AngleDegrees:G}° R{b.Radius:G} {b.Part.Article}"));
                        return items.Length == 0
                            ? (selected.Spec.AllowsStockCorners ? "stock miter (no fitting article)" : "none")
                            : items;
                    }
                    // Builds the default summary; the checks below may append to it or replace it,
                    // and because StraightOnly is checked last its text wins when several flags
                    // are set.
                    fittingStatus.Text =
                        $"Horizontal bends: {Summary(false)}\nUp bends: {Summary(true, 0)}\nDown bends: {Summary(true, 1)}\n" +
                        $"{string.Join(" · ", new[] { TrayJunctionKind.Tee, TrayJunctionKind.Cross, TrayJunctionKind.Reducer }.Select(
                            k => $"{(k == TrayJunctionKind.Cross ? "Cross (four-way)" : k.ToString())}: {junctions.Count(d => d.Kind == k)}"))}" +
                        $"{(selected.Spec.SheetBranch ? $" · Branch attachments (ASNRE): {sideAttachments}" : "")}" +
                        "\nUse Cross for two cable trays crossing at one four-port fitting. Add missing sizes and fitting item numbers in Manage sizes / BOM properties.";
                    if (selected.Spec.StraightOverlap)
                        fittingStatus.Text =
                            "Stock baskets: new routes use capped miter corners. Branch connects any explicit stock size to the side of a continuous main; two opposite Branch connections form a crossing. Use Corner joints to choose Miter or Overlap. Direct size changes retain their existing form. BOM counts straight centreline metres.\n" +
                            (selected.Spec.Straight.Product?.Catalog is { } stockBasket
                                ? $"EAN {stockBasket.Ean} · stock length {stockBasket.StockLengthMm:G} mm\n{stockBasket.GeometryNotes}" : "");
                    if (selected.Spec.AllowsStockCorners && !selected.Spec.StraightOverlap)
                        fittingStatus.Text += "\nMissing bend articles use miter-cut straight stock. Branch uses a matching documented side attachment where available; otherwise it forms a field opening. Stock lengths retain their own articles in the BOM.";
                    if (selected.Spec.StraightOnly)
                        fittingStatus.Text =
                            "No supplier fitting articles in this saved series. Use miter-cut stock corners and Branch openings; BOM counts the exact straight stock.\nSimplified coordination model; see Sizes / BOM for geometry assumptions.\n" +
                            (selected.Spec.Straight.Product?.Catalog is { } g ? $"EAN {g.Ean} · stock length {g.StockLengthMm:G} mm" : "");
                }
                catch (Exception exception)
                {
                    // Any failure while building previews is shown to the user and blocks all
                    // actions, so a size that cannot be meshed cannot be chosen.
                    error.Text = exception.Message;
                    foreach (var action in actions) action.IsEnabled = false;
                }
            }
        }

        // Loads one series, keeps only the sizes in the chosen category, and picks a size: with
        // restore, the size whose straight identity matches the previous one exactly; in edit mode
        // without a match, none with a prompt; otherwise the first. UpdatePreview runs exactly
        // once at the end, even on failure.
        void LoadSpec(string name, bool restore)
        {
            updatingChoices = true;
            foreach (var button in actions) button.IsEnabled = false;
            error.Text = "";
            notice.Text = "";
            // Clearing the list first means a failing load leaves no stale sizes selectable.
            part.ItemsSource = null;
            try
            {
                var choices = load(name)
                    .Where(c => TrayRouteCategories.Of(c) == category.SelectedItem as string)
                    .ToArray();
                available = choices;
                RefreshParts();
                var matchingSize = restore
                    ? choices.FirstOrDefault(c => string.Equals(c.Spec.Straight.Identity, previousStraightGuid, StringComparison.Ordinal))
                    : null;
                if (matchingSize is not null) part.SelectedItem = matchingSize;
                else if (edit) { part.SelectedIndex = -1; notice.Text = "Choose the tray size to use for this route."; }
                else part.SelectedIndex = choices.Length == 0 ? -1 : 0;
                // An empty category is reported as an error, and UpdatePreview then shows the
                // no-selection hint and keeps the buttons disabled.
                if (choices.Length == 0) error.Text = "This product series has no available sizes in this category. Use Manage sizes / BOM properties to add a size.";
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                part.ItemsSource = null;
                error.Text = exception.Message;
            }
            finally
            {
                updatingChoices = false;
                UpdatePreview();
            }
        }

        // Decides whether a series belongs in the current category by loading it; if loading
        // throws, it falls back to RouteSeriesCategory, which itself answers "Cable Trays" when
        // loading fails again.
        bool CategoryMatches(string name)
        {
            try
            {
                return load(name).Any(c => TrayRouteCategories.Of(c) == category.SelectedItem as string);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return RouteSeriesCategory(name) == category.SelectedItem as string;
            }
        }

        // Infers a series' category from the previously used size when present, else from its
        // first size, else "Cable Trays"; a failing load also yields "Cable Trays".
        string RouteSeriesCategory(string name)
        {
            try
            {
                var loaded = load(name);
                var previous = loaded.FirstOrDefault(c => c.Spec.Straight.Identity == previousStraightGuid);
                if (previous is not null) return TrayRouteCategories.Of(previous);
                var first = loaded.FirstOrDefault();
                return first is not null ? TrayRouteCategories.Of(first) : "Cable Trays";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return "Cable Trays";
            }
        }

        // Applies the chosen category: sets texts, shows or hides the route controls, relabels the
        // main button and, for non-support categories, refills the series list and loads the
        // selected series.
        void UpdateRoute(bool restore)
        {
            var supports = category.SelectedItem as string == "Supports";
            // Title and heading change together, so the window caption follows the Supports mode.
            Title = heading.Text = supports ? "Place Support" : routeTitle;
            instructions.Text = supports
                ? "Choose a support article, then place it on model geometry."
                : routeInstructions;
            categoryHelp.Text = (category.SelectedItem as string) switch
            {
                "Wire Mesh Trays" => "Wire mesh basket for cable routing. Choose a series, then its width and height.",
                "Cable Trays" => "Sheet cable tray. Choose a series, then its width and height.",
                "Cable Ladders" => "Cable ladder with side rails and rungs. Choose a series, then its width and height.",
                _ => "Individual supports for trays, baskets and ladders. Open the support picker to choose and preview a placeable article.",
            };
            // Runs before the checks below because it makes every route control visible again,
            // including the install button and the diagrams.
            foreach (var control in routeControls) control.Visibility = supports ? Visibility.Collapsed : Visibility.Visible;
            // Height-only mode re-hides the diagrams that the loop above just made visible.
            if (heightOnly)
            {
                sectionDiagram.Visibility = Visibility.Collapsed;
                openingDiagram.Visibility = Visibility.Collapsed;
            }
            supportHint.Visibility = supports ? Visibility.Visible : Visibility.Collapsed;
            ((ContentControl)actions[0]).Content = supports ? "Choose support…" :
                heightOnly ? "Review change" : edit ? "Apply" : "Draw";
            error.Text = "";
            notice.Text = "";
            // Hidden here and shown below only when the category has no installed series,
            // overriding the loop above.
            if (installButton is not null) installButton.Visibility = Visibility.Collapsed;
            if (supports)
            {
                // Supports needs no size, so only the main button is enabled and it opens the
                // support path in ChooseSupportCategory.
                actions[0].IsEnabled = true;
                return;
            }

            var installed = specs.Where(CategoryMatches).ToArray();
            if (installButton is not null && installed.Length == 0) installButton.Visibility = Visibility.Visible;
            // The series selection is set under the flag so its handler does not load with restore
            // off; the explicit LoadSpec call below then loads once with the intended restore
            // value.
            initializing = true;
            spec.ItemsSource = installed;
            // With restore, the previous series is reselected when it is in this category;
            // otherwise the first series is chosen, except in edit mode, where nothing is
            // preselected.
            spec.SelectedItem = restore && installed.Contains(previousSpec) ? previousSpec : !edit ? installed.FirstOrDefault() : null;
            initializing = false;
            if (spec.SelectedItem is string name) LoadSpec(name, restore);
            else
            {
                part.ItemsSource = null;
                foreach (var action in actions) action.IsEnabled = false;
                preview.Show([]);
                fitting.ItemsSource = null;
                fittingStatus.Text = "";
                UpdatePreview();
                // Distinguishes an empty category, with install advice, from a series that still
                // has to be chosen in edit mode.
                error.Text = installed.Length == 0
                    ? "No product series are installed in this category. " + InstallHint()
                    : "Choose a product series and dimension.";
            }
        }

        // Picks the advice by which helpers were passed: the install button when an installer
        // exists, the library manager when only that exists, and a folder hint when neither does.
        string InstallHint() => installSupplied == null
            ? (openLibrary == null
                ? "Install a product series in the configured library folder and reopen this window."
                : "Use Manage sizes / BOM properties to install supplied series or use your own library.")
            : "Click Install supplied series to add the included models, or Manage sizes / BOM properties to use your own library.";

        // Adds a labelled row to the main panel, with a fixed 145-unit label column and the
        // control filling the rest.
        void Row(string label, Control control)
        {
            var grid = new Grid { Margin = new Thickness(0, 9, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(145) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(Text(label));
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            panel.Children.Add(grid);
        }

        if (installSupplied != null)
        {
            // Installs the supplied series, groups the sizes by series id, and replaces the
            // captured specs and load so every local function now works from these groups, then
            // rebuilds the category view without restore.
            installButton = Button("Install supplied series", () =>
            {
                try
                {
                    var installed = installSupplied();
                    // Every size needs a product model because grouping reads its series id; one
                    // without it aborts the install with an error message.
                    if (installed.Any(c => c.Spec.Straight.Product == null))
                        throw new InvalidDataException("The installed library contains a route without a product model.");
                    var groups = installed
                        .GroupBy(c => c.Spec.Straight.Product!.SeriesId)
                        .ToDictionary(g => g.Key, g => (IReadOnlyList<DirectTraySpecChoice>)g.ToArray(), StringComparer.Ordinal);
                    // Series names are sorted case-insensitively for display, while lookups in
                    // groups stay ordinal.
                    specs = groups.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToArray();
                    load = name => groups[name];
                    // Clearing the search first lets the new series show all sizes when it loads.
                    search.Text = "";
                    UpdateRoute(false);
                    if (installed.Count > 0)
                        notice.Text = "Supplied series are ready. Choose a product series and dimension.";
                }
                catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException)
                {
                    error.Text = exception.Message;
                }
            });
        }

        // Added first so it becomes actions[0], the button UpdateRoute relabels and enables for
        // Supports.
        AddAction(heightOnly ? "Review change" : edit ? "Apply" : "Draw", "Straight", true);
        AddAction("Remove", "Remove");
        // The edit actions that Edit reads from the window: they work on the route just chosen.
        if (edit && !heightOnly)
            foreach (var (text, action) in new[] { ("Move corner", "Corner"), ("Continue", "Continue"), ("Redraw", "Redraw"), ("Length", "Length"), ("Tee", "Tee"), ("Reducer", "Reducer") })
                AddAction(text, action);
        // Closes the dialog with a false result before opening the library manager, so callers see
        // a cancellation.
        if (openLibrary != null)
            buttons.Children.Add(Button("Manage sizes / BOM properties", () =>
            {
                DialogResult = false;
                openLibrary();
            }));
        buttons.Children.Add(Button("Cancel", () => DialogResult = false));

        // Defaults are set before the selection handlers are attached below, so these assignments
        // do not trigger redraws or loads.
        opening.ItemsSource = rolls;
        opening.SelectedIndex = 0;
        insertion.ItemsSource = Enum.GetValues<TrayInsertionPoint>();
        insertion.SelectedItem = TrayInsertionPoint.Middle;
        graphics.ItemsSource = Enum.GetValues<TrayGraphicsMode>();
        graphics.SelectedIndex = 0;
        // The initial category comes from the previous series when that name is in the list by
        // exact match, otherwise Cable Trays; this too runs before the category handler exists.
        category.SelectedItem = previousSpec is not null && specs.Any(s => string.Equals(s, previousSpec, StringComparison.Ordinal))
            ? RouteSeriesCategory(previousSpec)
            : "Cable Trays";

        search.TextChanged += (_, _) => RefreshParts();
        opening.SelectionChanged += (_, _) => LocalSection();
        insertion.SelectionChanged += (_, _) => LocalSection();
        // Builds the faces of the chosen preview only when it is selected; a failure shows the
        // message in the fitting status and clears the preview, without disabling the actions.
        fitting.SelectionChanged += (_, _) =>
        {
            if (fitting.SelectedItem is not PreviewChoice choice) return;
            try { preview.Show(choice.Faces()); }
            catch (Exception exception)
            {
                fittingStatus.Text = exception.Message;
                preview.Show([]);
            }
        };
        // Ignored while LoadSpec refills the list, because LoadSpec calls UpdatePreview itself
        // when it finishes.
        part.SelectionChanged += (_, _) => { if (!updatingChoices) UpdatePreview(); };
        graphics.SelectionChanged += (_, _) => UpdatePreview();
        spec.SelectionChanged += (_, _) =>
        {
            if (!initializing && spec.SelectedItem is string name) LoadSpec(name, false);
        };
        category.SelectionChanged += (_, _) => { if (!initializing) UpdateRoute(false); };

        panel.Children.Add(heading);
        panel.Children.Add(instructions);
        panel.Children.Add(supportHint);
        Row("Category", category);
        panel.Children.Add(categoryHelp);
        // Index of the first child after the category help text; everything added from here on,
        // except the error text and buttons, is hidden for Supports.
        var firstRouteControl = panel.Children.Count;
        Row("Product series", spec);
        if (installButton is not null) panel.Children.Add(installButton);
        Row("Search", search);
        Row("Dimension", part);
        Row("Opening", opening);
        Row("Insertion point", insertion);
        Row("Graphics", graphics);
        Row("Size", fitting);
        panel.Children.Add(notice);
        // Height-only mode hides the preview and both diagrams from the start.
        preview.Visibility = heightOnly ? Visibility.Collapsed : Visibility.Visible;
        sectionDiagram.Visibility = heightOnly ? Visibility.Collapsed : Visibility.Visible;
        openingDiagram.Visibility = heightOnly ? Visibility.Collapsed : Visibility.Visible;
        panel.Children.Add(preview);
        panel.Children.Add(previewHelp);
        panel.Children.Add(fittingStatus);
        var generic = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        generic.Children.Add(openingDiagram);
        generic.Children.Add(new StackPanel { Margin = new Thickness(18, 0, 0, 0) });
        generic.Children.Add(sectionDiagram);
        panel.Children.Add(generic);

        panel.Children.Add(error);
        panel.Children.Add(buttons);
        // Collected after the layout is complete and before UpdateRoute, which needs the list to
        // toggle visibility.
        routeControls = panel.Children.Cast<UIElement>()
            .Skip(firstRouteControl)
            .Where(c => c != buttons && c != error)
            .ToArray();

        // First population of the dialog, with restore on so the previous series and size are
        // reselected.
        UpdateRoute(true);

        // The panel scrolls vertically and is capped at the work area height minus 40 so a long
        // form stays on screen.
        Content = new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = System.Windows.SystemParameters.WorkArea.Height - 40,
        };
    }

    /// <summary>
    /// Reacts only to COLORTHEME changes and reapplies the brushes through the window's dispatcher,
    /// so resource updates run on the UI thread.
    /// </summary>
    private void ThemeChanged(object sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e)
    {
        if (string.Equals(e.Name, "COLORTHEME", StringComparison.OrdinalIgnoreCase))
            Dispatcher.BeginInvoke(ApplyAutoCadTheme);
    }

    /// <summary>
    /// Rebuilds the named brushes for the current AutoCAD theme; a COLORTHEME value of 1 selects
    /// the light set, any other value, or a failure to read it, selects the dark set.
    /// </summary>
    private void ApplyAutoCadTheme()
    {
        var dark = true;
        try
        {
            dark = Convert.ToInt32(
                Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME")) != 1;
        }
        catch
        {
        }

        // Replacing the resource entry updates every control bound by dynamic reference or
        // SetResourceReference, including the parsed styles.
        void Brush(string key, string darkColor, string lightColor) =>
            Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(dark ? darkColor : lightColor));

        Brush("TrayBackground", "#3B4453", "#F1F3F5");
        Brush("TrayChrome", "#303744", "#FFFFFF");
        Brush("TrayBorder", "#535E6D", "#BDC5CF");
        Brush("TrayText", "#EEF1F4", "#243141");
        Brush("TrayMuted", "#BEC7D2", "#536173");
        Brush("TrayHover", "#4D5B6D", "#E2E8F0");
        Brush("TrayPressed", "#536A83", "#CEDBEA");
        Brush("TrayFocus", "#A2B8D2", "#426D9B");
        Brush("TrayError", "#FFB3AD", "#9D2525");
    }

    /// <summary>
    /// Creates a wrapping text block whose colour follows the theme through the TrayMuted or
    /// TrayText resource.
    /// </summary>
    private static TextBlock Text(string text, double size = 13, bool muted = false, bool bold = false)
    {
        var result = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
        result.SetResourceReference(TextBlock.ForegroundProperty, muted ? "TrayMuted" : "TrayText");
        return result;
    }

    /// <summary>
    /// Creates a themed button; a primary button is the default button for Enter and gets the
    /// focus-coloured border.
    /// </summary>
    private static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(14, 8, 14, 8),
            MinHeight = 34,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = primary,
        };
        if (primary) button.SetResourceReference(Control.BorderBrushProperty, "TrayFocus");
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A preview list entry pairing its label with a deferred face builder; ToString returns the
    /// label so the combo box shows it.
    /// </summary>
    private sealed record PreviewChoice(string Label, Func<IReadOnlyList<TrayPreviewFace>> Faces)
    {
        public override string ToString() => Label;
    }
}
