/*
 * Turns a Spec Editor part selection into a native preview request, awaits the injected reload
 * delegate, and rebuilds the scene, parameter grid and buttons from the result. Every handler that
 * previews something goes through LoadAsync, which cancels the previous token source so a
 * superseded result is dropped; the handlers differ only in how they build the request. The camera
 * is kept as a target, a distance and two angles, and UpdateCamera turns them into the WPF camera
 * and redraws the 2D measurement overlay so markers follow the view. Measurement picks are stored
 * in model coordinates and re-projected onto the overlay canvas on every redraw.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Plant3DToolkit.UI;
using SpecEditorPreview.Integration;
using SpecEditorPreview.Native;
using SpecEditorPreview.Protocol;

namespace SpecEditorPreview;

/// <summary>
/// The preview window: reads the part selected in Spec Editor (a copied size or family row, or the
/// editor's visible size through UI Automation), asks the renderer for its native meshes and ports,
/// and shows them with feature edges. The view orbits (left drag), pans (right or middle drag) and
/// zooms (wheel); Measure picks two points; numeric size parameters can be overridden temporarily;
/// Test in Plant 3D hands the displayed part to the placement preparer.
/// </summary>
public partial class NativePreviewWindow : Window
{
    /// <summary>
    /// Produces the preview for a request; LoadAsync is its only caller here and passes a token
    /// that a newer load or closing the window cancels.
    /// </summary>
    private readonly Func<NativePreviewRequest, CancellationToken, Task<NativePreviewResult>> reload;
    /// <summary>
    /// Optional; when null the Place button stays disabled and OnPlace returns at once.
    /// </summary>
    private readonly Func<NativePreviewRequest, NativePreviewResult, CancellationToken, Task<string>>? placementPreparer;
    /// <summary>
    /// When true, each load that does not keep the view re-fits the camera; when false only the
    /// first successful load fits it.
    /// </summary>
    private readonly bool initialViewpointZoom;
    private readonly ClipboardSelectionReader clipboard = new();
    private readonly SpecEditorReader editor = new();
    private readonly ObservableCollection<ParameterRow> parameters = new();
    /// <summary>
    /// Token source of the newest load, replaced by each LoadAsync and cancelled when the window
    /// closes.
    /// </summary>
    private CancellationTokenSource? pending;
    /// <summary>
    /// Family copied earlier; it survives reloads so the size visible in the editor can be matched
    /// to it when the clipboard has no Autodesk data.
    /// </summary>
    private CopiedFamilyAnchor? anchor;
    /// <summary>
    /// This and displayed are the last pair shown successfully; parameter apply, reset and
    /// placement reuse them, and a failed or cancelled load leaves them unchanged.
    /// </summary>
    private NativePreviewRequest? displayedRequest;
    private NativePreviewResult? displayed;
    private NativeEdgeBuilder.Features? features;
    /// <summary>
    /// Built lazily on the first pick and cleared for each new result, so picks never run against
    /// an earlier mesh.
    /// </summary>
    private NativeMeasurementPicker? picker;
    /// <summary>
    /// firstPick set with measurement null means B is awaited; both set means the measurement is
    /// complete and the next pick restarts at A.
    /// </summary>
    private NativeMeasurementPick? firstPick;
    private NativeMeasurement? measurement;
    /// <summary>
    /// Kept opaque and cached, so ShowScene recomposes display toggles without rebuilding; its
    /// bounds also drive ZoomExtents and port marker sizing.
    /// </summary>
    private Model3DGroup? surfaces;
    private bool hasView;
    private Point3D target;
    /// <summary>
    /// Distance is in model units; yaw turns about Z and pitch tilts the view down, both in
    /// radians, so the default view is from yaw -45 degrees, 30 degrees above the horizon.
    /// </summary>
    private double distance = 1000, yaw = -Math.PI / 4, pitch = Math.PI / 6;
    /// <summary>
    /// Null when no drag is in progress; each move replaces it, so drag deltas are incremental.
    /// </summary>
    private Point? dragStart;
    private MouseButton dragButton;

    /// <summary>
    /// With an initial request the preview loads once the window is Loaded; without one it waits
    /// for a button.
    /// </summary>
    internal NativePreviewWindow(NativePreviewRequest? initialRequest,
        Func<NativePreviewRequest, CancellationToken, Task<NativePreviewResult>> reload,
        bool initialViewpointZoom = false,
        Func<NativePreviewRequest, NativePreviewResult, CancellationToken, Task<string>>? placementPreparer = null)
    {
        this.reload = reload ?? throw new ArgumentNullException(nameof(reload));
        this.initialViewpointZoom = initialViewpointZoom;
        this.placementPreparer = placementPreparer;
        InitializeComponent();
        ToolkitWindowTheme.Attach(this);
        // The grid is bound to the observable collection, so LoadAsync clearing and refilling it
        // updates the grid directly.
        ParameterGrid.ItemsSource = parameters;
        SnapModeBox.ItemsSource = Enum.GetValues(typeof(NativeMeasurementSnapMode));
        SnapModeBox.SelectedItem = NativeMeasurementSnapMode.Automatic;
        DimensionModeBox.ItemsSource = Enum.GetValues(typeof(NativeDimensionMode));
        DimensionModeBox.SelectedItem = NativeDimensionMode.Direct;
        // Places the camera from the default fields (target at the origin, distance 1000) before
        // anything is loaded.
        UpdateCamera();
        StatusText.Text = "In Spec Editor, copy one size row (Ctrl+C in the lower Catalog Browser), then press Preview copied part.";
        // Cancelling on close makes a running load return without touching the window.
        Closed += (_, _) => pending?.Cancel();
        if (initialRequest is not null) Loaded += async (_, _) => await LoadAsync(initialRequest, keepView: false);
    }

    private async void OnPreviewCopiedPart(object sender, RoutedEventArgs e)
    {
        // A failure only shows its message; a success becomes an exact-size request with no
        // overrides.
        var copied = clipboard.Read();
        if (!copied.Success || copied.Selection is null) { StatusText.Text = copied.Message; return; }
        await LoadAsync(ExactRequest(copied.Selection.CatalogPath, copied.Selection.PartSizeId.ToString(),
            copied.Selection.FamilyId.ToString(), copied.Selection.PartType, new()), keepView: false);
    }

    private void OnUseCopiedFamily(object sender, RoutedEventArgs e)
    {
        // A failed read keeps the earlier anchor.
        var copied = clipboard.ReadFamilyAnchor();
        if (copied.Success) anchor = copied.Selection;
        StatusText.Text = copied.Message;
    }

    /// <summary>
    /// A copied exact size row wins; a copied family becomes the anchor; with no Autodesk data on
    /// the clipboard the earlier anchor is kept. The anchored catalog is then matched to the size
    /// visible in the editor's upper pane.
    /// </summary>
    private async void OnReloadSelectedSize(object sender, RoutedEventArgs e)
    {
        var copied = clipboard.ReadSelection();
        if (copied.Success && copied.ExactSize is { } exact)
        {
            await LoadAsync(ExactRequest(exact.CatalogPath, exact.PartSizeId.ToString(), exact.FamilyId.ToString(), exact.PartType, new()), keepView: false);
            return;
        }
        if (copied.Success && copied.Family is not null) anchor = copied.Family;
        else if (copied.HasAutodeskData || anchor is null) { StatusText.Text = copied.Message; return; }
        // Non-null here: either it was just assigned or the branch above returned while it was
        // null.
        var family = anchor!;
        StatusText.Text = "Reading the selected size from Spec Editor...";
        // Reading the editor runs on a thread-pool thread so the window stays responsive
        // meanwhile.
        var snapshot = await Task.Run(editor.Read);
        NativePreviewRequest request;
        // Create reports a snapshot it cannot turn into a request by throwing; the message is
        // shown and nothing loads.
        try { request = SelectedSizeRequest.Create(family, snapshot); }
        catch (InvalidOperationException error) { StatusText.Text = error.Message; return; }
        await LoadAsync(request, keepView: false);
    }

    private void OnDiagnostics(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, editor.Diagnostics(), "Spec Editor accessibility capture");

    /// <summary>
    /// Each call gets a fresh request Guid; only the parameter handlers pass a fingerprint, taken
    /// from the displayed result.
    /// </summary>
    private static NativePreviewRequest ExactRequest(string catalogPath, string partSizeId, string? familyId,
        string? partType, Dictionary<string, string> overrides, string? fingerprint = null) =>
        new(Guid.NewGuid(), catalogPath, partSizeId, true, overrides)
        {
            FamilyId = familyId,
            PartType = partType,
            ExpectedSourceFingerprint = fingerprint
        };

    private async Task LoadAsync(NativePreviewRequest request, bool keepView)
    {
        // The old load is cancelled and the new source stored before awaiting, so any later load
        // supersedes this one.
        pending?.Cancel();
        var cancellation = pending = new CancellationTokenSource();
        StatusText.Text = "Generating the native preview...";
        NativePreviewResult result;
        // Cancellation returns silently, since a newer load or the closed window owns the status.
        try { result = await reload(request, cancellation.Token); }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (error is not OutOfMemoryException) { StatusText.Text = error.Message; return; }
        // The delegate may finish without observing the token; this check still drops a superseded
        // result.
        if (cancellation.IsCancellationRequested) return;
        if (!result.Success) { StatusText.Text = result.Message ?? "The preview failed."; return; }
        // Edges and scene are built before any field changes, so a builder failure leaves the
        // previous display intact.
        try
        {
            features = NativeEdgeBuilder.FindFeatures(result);
            surfaces = NativeSceneBuilder.Build(result, showPorts: false);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { StatusText.Text = error.Message; return; }
        displayed = result;
        displayedRequest = request;
        // The picker and any picks belong to the old geometry, so both are discarded.
        picker = null;
        ClearMeasurement();
        ShowScene();
        parameters.Clear();
        foreach (var parameter in result.Parameters) parameters.Add(new ParameterRow(parameter));
        // Apply needs a result that supports parameter previews; Reset only makes sense when this
        // result is itself a parameter preview.
        ApplyParametersButton.IsEnabled = result.ParameterPreviewSupported;
        ResetParametersButton.IsEnabled = result.IsParameterPreview;
        PlaceButton.IsEnabled = placementPreparer is not null;
        Title = "Spec Editor Preview - " + (result.Description ?? result.GeometryName ?? result.PartSizeId);
        StatusText.Text = (result.Message ?? "").Trim() + $" {features.Edges.Count} feature edges, {result.Ports.Length} ports.";
        // The first successful load always fits the view; later, parameter apply and reset pass
        // keepView true, so only other loads with initialViewpointZoom re-fit.
        if (!hasView || (initialViewpointZoom && !keepView)) ZoomExtents();
    }

    private void ShowScene()
    {
        // Nothing is shown until a load has succeeded.
        if (displayed is null || surfaces is null || features is null) return;
        var scene = new Model3DGroup();
        // X-ray swaps in a transparent version of the cached surfaces.
        scene.Children.Add(XRayCheckBox.IsChecked == true ? NativeSceneBuilder.TransparentSurfaces(surfaces) : surfaces);
        if (EdgesCheckBox.IsChecked == true) scene.Children.Add(NativeEdgeBuilder.Build(features));
        if (PortsCheckBox.IsChecked == true) scene.Children.Add(NativeSceneBuilder.BuildPorts(displayed, surfaces.Bounds));
        SceneVisual.Content = scene;
    }

    private void OnDisplayChanged(object sender, RoutedEventArgs e) => ShowScene();

    private void OnZoomExtents(object sender, RoutedEventArgs e) => ZoomExtents();

    private void ZoomExtents()
    {
        if (surfaces is null) return;
        var bounds = surfaces.Bounds;
        target = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        // Math.Max keeps the distance positive for a point-sized model; for a 300 x 400 x 0 box
        // the diagonal is 500, and with a 45 degree field of view tan(22.5 degrees) is about
        // 0.414, giving a distance of about 724.
        double diagonal = Math.Max(1, Math.Sqrt(bounds.SizeX * bounds.SizeX + bounds.SizeY * bounds.SizeY + bounds.SizeZ * bounds.SizeZ));
        // FieldOfView is in degrees; times PI / 360 gives half the angle in radians.
        distance = diagonal * 0.6 / Math.Tan(Camera.FieldOfView * Math.PI / 360);
        hasView = true;
        UpdateCamera();
    }

    private void UpdateCamera()
    {
        // At yaw 0 and pitch 0 the camera looks along +X; positive pitch tilts the look towards
        // -Z, so the camera sits above the target, which stays at the view centre.
        var look = new Vector3D(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), -Math.Sin(pitch)) * distance;
        Camera.Position = target - look;
        Camera.LookDirection = look;
        Camera.UpDirection = new Vector3D(0, 0, 1);
        // Clip planes scale with distance, e.g. 724 gives near 0.724 and far 72400.
        Camera.NearPlaneDistance = distance * 0.001;
        Camera.FarPlaneDistance = distance * 100;
        // The overlay is in screen coordinates, so each camera change must re-project the picks.
        DrawMeasurement();
    }

    private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e) => DrawMeasurement();

    private void OnViewportMouseDown(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(ViewportHost);
        // In Measure mode a left click picks instead of orbiting; other buttons still pan.
        if (e.ChangedButton == MouseButton.Left && MeasureButton.IsChecked == true) { Measure(point); return; }
        dragStart = point;
        dragButton = e.ChangedButton;
        // Capture keeps moves and the button release arriving when the pointer leaves the
        // viewport.
        ViewportHost.CaptureMouse();
    }

    private void OnViewportMouseMove(object sender, MouseEventArgs e)
    {
        if (dragStart is not { } start) return;
        var point = e.GetPosition(ViewportHost);
        var delta = point - start;
        dragStart = point;
        if (dragButton == MouseButton.Left)
        {
            yaw -= delta.X * 0.01;
            // 0.01 radian per pixel; pitch is held within 1.5 radians, short of straight up or
            // down where the look would line up with the fixed Z up vector.
            pitch = Math.Max(-1.5, Math.Min(1.5, pitch + delta.Y * 0.01));
        }
        else target += NativeViewNavigation.PanOffset(Camera, ViewportHost.ActualWidth, new Vector(delta.X, -delta.Y));
        UpdateCamera();
    }

    private void OnViewportMouseUp(object sender, MouseButtonEventArgs e)
    {
        dragStart = null;
        ViewportHost.ReleaseMouseCapture();
    }

    private void OnViewportMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta counts; 0.85 and its reciprocal make one step in and one step out
        // cancel exactly.
        distance *= e.Delta > 0 ? 0.85 : 1 / 0.85;
        UpdateCamera();
    }

    private void OnMeasureToggled(object sender, RoutedEventArgs e) => ClearMeasurement();

    private void OnMeasureModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the reset while the named text block does not exist yet.
        if (MeasurementText is not null) ClearMeasurement();
    }

    /// <summary>
    /// The first pick sets A, the second completes the measurement; a third starts again.
    /// </summary>
    private void Measure(Point pointer)
    {
        if (displayed is null) return;
        // A failure building the picker is shown in the measurement text and the pick is dropped.
        try { picker ??= new NativeMeasurementPicker(displayed, features); }
        catch (Exception error) when (error is not OutOfMemoryException) { MeasurementText.Text = error.Message; return; }
        var mode = SnapModeBox.SelectedItem is NativeMeasurementSnapMode snap ? snap : NativeMeasurementSnapMode.Automatic;
        var pick = picker.Pick(pointer, new Size(ViewportHost.ActualWidth, ViewportHost.ActualHeight), Camera, mode);
        if (pick is null) { MeasurementText.Text = "Nothing to measure under the cursor."; return; }
        // The first pick, or any pick after a completed measurement, becomes A.
        if (firstPick is null || measurement is not null)
        {
            firstPick = pick;
            measurement = null;
            MeasurementText.Text = "A: " + pick.Label + ". Pick B.";
            DrawMeasurement();
            return;
        }
        var dimension = DimensionModeBox.SelectedItem is NativeDimensionMode d ? d : NativeDimensionMode.Direct;
        // When the pair cannot be dimensioned in the chosen mode, the message is shown and A is
        // kept so another B can be tried.
        if (!NativeMeasurement.TryCreate(firstPick, pick, dimension, out var created, out var message))
        {
            MeasurementText.Text = message;
            return;
        }
        measurement = created;
        MeasurementText.Text = Describe(created!);
        DrawMeasurement();
    }

    private static string Describe(NativeMeasurement measured)
    {
        var delta = measured.Delta;
        // Invariant formatting keeps a decimal point whatever the culture, e.g. "X 12.500 mm, Y
        // 0.000 mm, Z -3.250 mm".
        string text = measured.Mode == NativeDimensionMode.Components
            ? FormattableString.Invariant($"X {delta.X:F3} mm, Y {delta.Y:F3} mm, Z {delta.Z:F3} mm")
            : FormattableString.Invariant($"Distance {measured.Distance:F3} mm");
        return text + (measured.IsNative ? " (native ports)" : " (tessellated, approximate)") + "\nA: " + measured.A.Label + "\nB: " + measured.B.Label;
    }

    private void ClearMeasurement()
    {
        firstPick = null;
        measurement = null;
        if (MeasurementText is not null) MeasurementText.Text = "";
        DrawMeasurement();
    }

    private void DrawMeasurement()
    {
        if (Overlay is null) return;
        Overlay.Children.Clear();
        var viewport = new Size(ViewportHost.ActualWidth, ViewportHost.ActualHeight);
        // Points that fail to project are skipped rather than drawn.
        Point? Screen(Point3D point) => NativeMeasurementPicker.TryProject(point, viewport, Camera, out var screen) ? screen : null;
        if (firstPick is not null && Screen(firstPick.Position) is { } a) Overlay.Children.Add(Marker(a));
        if (measurement is null) return;
        // Start and End come from the measurement, not the picks; unless both project, neither
        // marker B nor the line is drawn.
        if (Screen(measurement.End) is { } end && Screen(measurement.Start) is { } start)
        {
            Overlay.Children.Add(Marker(end));
            Overlay.Children.Add(new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y, Stroke = Brushes.DarkOrange, StrokeThickness = 2 });
        }
    }

    private static UIElement Marker(Point point)
    {
        var marker = new Ellipse { Width = 8, Height = 8, Fill = Brushes.DarkOrange };
        // Offsetting by half the 8-pixel size centres the dot on the point.
        Canvas.SetLeft(marker, point.X - 4);
        Canvas.SetTop(marker, point.Y - 4);
        return marker;
    }

    private void OnParameterBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Read-only rows cancel the edit and show their notice, or a generic message when none is
        // given.
        if (e.Row.Item is ParameterRow { Editable: false } row)
        {
            e.Cancel = true;
            StatusText.Text = row.Notice ?? $"Parameter {row.Name} is read-only.";
        }
    }

    /// <summary>
    /// Changed editable values become temporary overrides of the exact saved size that is shown,
    /// pinned to its catalog fingerprint.
    /// </summary>
    private async void OnApplyParameters(object sender, RoutedEventArgs e)
    {
        if (displayed is null || displayedRequest is null) return;
        // Commits a cell still being edited so its value is compared below.
        ParameterGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Starting from the overrides already applied keeps earlier changes; names match
        // case-insensitively.
        var overrides = new Dictionary<string, string>(displayed.AppliedParameterOverrides, StringComparer.OrdinalIgnoreCase);
        // Only edited rows are added, e.g. a row shown as "100" and changed to " 120 " sets its
        // name to "120".
        foreach (var row in parameters.Where(r => r.Editable && r.Value != r.Original)) overrides[row.Name] = row.Value.Trim();
        if (overrides.Count == 0) { StatusText.Text = "Change an editable numeric parameter first."; return; }
        // The displayed size and family are reused, pinned to the fingerprint of the catalog that
        // was shown.
        await LoadAsync(ExactRequest(displayedRequest.CatalogPath, displayed.PartSizeId!, displayed.FamilyId, null, overrides, displayed.SourceFingerprint), keepView: true);
    }

    private async void OnResetParameters(object sender, RoutedEventArgs e)
    {
        if (displayed is null || displayedRequest is null) return;
        // No overrides reloads the saved size, with the same fingerprint and the current view
        // kept.
        await LoadAsync(ExactRequest(displayedRequest.CatalogPath, displayed.PartSizeId!, displayed.FamilyId, null, new(), displayed.SourceFingerprint), keepView: true);
    }

    private async void OnPlace(object sender, RoutedEventArgs e)
    {
        if (placementPreparer is null || displayed is null || displayedRequest is null) return;
        // Disabled while the preparer runs so it cannot start twice; finally re-enables it even
        // after a failure.
        PlaceButton.IsEnabled = false;
        try { StatusText.Text = await placementPreparer(displayedRequest, displayed, CancellationToken.None); }
        catch (Exception error) when (error is not OutOfMemoryException) { StatusText.Text = error.Message; }
        finally { PlaceButton.IsEnabled = true; }
    }

    /// <summary>
    /// One row of the parameter grid; Original keeps the value shown, so only edited rows are sent.
    /// </summary>
    private sealed class ParameterRow
    {
        internal ParameterRow(PreviewParameter parameter)
        {
            // Original is fixed at the value shown, while the grid edits Value.
            Name = parameter.Name; Value = Original = parameter.Value; Unit = parameter.Unit;
            Source = parameter.Source; Editable = parameter.Editable; Notice = parameter.Notice;
        }
        public string Name { get; }
        public string Value { get; set; }
        public string Original { get; }
        public string? Unit { get; }
        public string Source { get; }
        public bool Editable { get; }
        public string? Notice { get; }
    }
}
