/*
 * Reads the visible state of one running editor through Windows UI Automation, without changing
 * it, and turns that state into an EditorSnapshot of properties, description and selected block.
 * Capture first finds a single editor process at the expected install path. It then finds the
 * "Catalog Browser" boundary with a shallow breadth-first scan and walks only the area above that
 * boundary into a flat list of UiNode records linked by parent ids. Parse works only on that flat
 * list: it pairs property labels with value cells on the same row or in a side-by-side value grid,
 * and drops labels whose values disagree. It needs a description plus size or block evidence
 * before it reports success. Read stores each capture in a field, so Diagnostics can dump the same
 * nodes that Read parsed.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;

namespace SpecEditorPreview.Integration;

/// <summary>
/// Instances hold only the last capture; all capture and parsing logic is static.
/// </summary>
public sealed class SpecEditorReader
{
    /// <summary>
    /// Caps the emitted node list and, in the child loop, the sum of queued plus emitted nodes, so
    /// a very large tree stops with LimitReached instead of growing without bound.
    /// </summary>
    private const int MaximumNodes = 6000;
    /// <summary>
    /// Wall-clock budget shared by the boundary scan and the upper-pane walk; both check the same
    /// Stopwatch, started just before the root cache request.
    /// </summary>
    private static readonly TimeSpan CaptureBudget = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Only a process whose main module resolves to this full path, compared case-insensitively,
    /// counts as the target; same-named executables elsewhere are ignored.
    /// </summary>
    private static readonly string ExpectedPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Autodesk", "AutoCAD 2026", "PLNT3D", "SpecsAndCatalogsEditor.exe");
    /// <summary>
    /// Fixed property labels looked for in every capture, matched case-insensitively; labels found
    /// under a "Size Parameters" grid are added per capture on top of these.
    /// </summary>
    private static readonly HashSet<string> PropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Long Description (Family)", "Long Description (Size)", "Short Description",
        "Valve Body Type", "Valve Detail", "Valve Alignment", "Valve Operator",
        "Nominal Unit", "Block Name", "Nominal Diameter", "Matching Pipe OD",
        "Actuator Height", "Actuator Width", "Length", "D1", "D2", "L", "L1", "L2",
        "LS", "H1", "H2", "W1", "W2", "OF", "B1", "B2", "DA", "HA", "A",
        "X1", "X2", "isPilot"
    };

    /// <summary>
    /// In Capture, Id equals the node's index in the list and ParentId points to another node's Id,
    /// with -1 for the window root; Bounds come from the cached bounding rectangle in screen
    /// coordinates.
    /// </summary>
    internal sealed record UiNode(int Id, int ParentId, string Type, string Name,
        string Value, Rect Bounds, bool Selected = false);
    /// <summary>
    /// A non-null Error means the nodes must not be parsed, LimitReached means the list is partial,
    /// and Detail carries timing and request counts for display.
    /// </summary>
    private sealed record CaptureResult(
        IReadOnlyList<UiNode> Nodes, bool LimitReached, string? Error, string Detail = "");

    /// <summary>
    /// Lets Diagnostics report the exact tree that Read last parsed rather than a fresh and
    /// possibly different capture; it stays null until Read runs once.
    /// </summary>
    private CaptureResult? lastCapture;

    public EditorSnapshot Read()
    {
        // The stopwatch covers both capture and parsing and is reported as ReadMilliseconds.
        var clock = Stopwatch.StartNew();
        try
        {
            var capture = Capture();
            // Stored before any checks so Diagnostics can also explain failed or limited reads.
            lastCapture = capture;
            if (capture.Error != null) return Failure(capture.Error);
            // A limited capture is rejected rather than parsed, so no values from a truncated tree
            // reach the snapshot.
            if (capture.LimitReached)
                return Failure(capture.Detail + " No partial selection was applied.");
            // The limit was already handled above, so Parse runs with its default; the
            // with-expression adds timing and detail to whatever Parse returns, failures included.
            return Parse(capture.Nodes) with
            {
                ReadMilliseconds = clock.Elapsed.TotalMilliseconds,
                ReadDetail = capture.Detail
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any automation exception becomes a failed snapshot carrying its message; the filter
            // lets OutOfMemoryException propagate.
            return Failure("Spec Editor did not expose readable accessibility data: " + exception.Message);
        }
    }

    public string Diagnostics()
    {
        try
        {
            // Takes a fresh capture only when Read has never run, and that capture is not stored.
            var capture = lastCapture ?? Capture();
            if (capture.Error != null) return capture.Error;
            // The dump has one header line, one summary line, then one line per node with id,
            // parent, type, rounded bounds, selection flag, name and value.
            var lines = new System.Text.StringBuilder("Read-only UI Automation capture of Spec Editor 2026.\n");
            lines.AppendLine($"Nodes: {capture.Nodes.Count}; capture limit reached: {capture.LimitReached}; {capture.Detail}");
            // Invariant culture keeps the number formatting independent of the user's locale.
            foreach (var node in capture.Nodes)
                lines.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{node.Id} parent={node.ParentId} {node.Type} [{node.Bounds.X:F0},{node.Bounds.Y:F0},{node.Bounds.Width:F0},{node.Bounds.Height:F0}] selected={node.Selected} name={OneLine(node.Name)} value={OneLine(node.Value)}"));
            return lines.ToString();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return "Accessibility capture failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Flattens CR and LF to spaces so each node stays on one dump line; "a\r\nb" becomes "a  b".
    /// </summary>
    private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ');

    private static CaptureResult Capture()
    {
        // Every process with the executable's base name is inspected, and each one is disposed in
        // the finally block on every return path.
        var processes = Process.GetProcessesByName("SpecsAndCatalogsEditor");
        var targets = new List<Process>();
        bool ambiguousOwnership = false;
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    // MainModule can throw for processes in another session or at a higher
                    // privilege level; a null file name becomes an empty string, which GetFullPath
                    // rejects, so that case also lands in the catch.
                    var actual = System.IO.Path.GetFullPath(process.MainModule?.FileName ?? "");
                    if (string.Equals(actual, ExpectedPath, StringComparison.OrdinalIgnoreCase))
                        targets.Add(process);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // If another same-named process cannot be inspected, it might
                    // be the wrong editor. Never treat it as absence.
                    ambiguousOwnership = true;
                }
            }
            // One process that cannot be inspected blocks the whole read, even when a verified
            // target also exists.
            if (ambiguousOwnership)
                return new(Array.Empty<UiNode>(), false,
                    "Cannot verify every running Spec Editor process. Close extra editor instances and run both apps at the same privilege level.");
            // Zero and several verified targets both fail, with different guidance; only exactly
            // one proceeds.
            if (targets.Count != 1)
                return new(Array.Empty<UiNode>(), false,
                    targets.Count == 0
                        ? "Open Autodesk Spec Editor 2026 from its installed PLNT3D folder, then select a valve size."
                        : "More than one installed Spec Editor 2026 instance is open. Close extra instances before following a selection.");
            var handle = targets[0].MainWindowHandle;
            // MainWindowHandle is zero when the process has no main window to report.
            if (handle == IntPtr.Zero) return new(Array.Empty<UiNode>(), false,
                "Spec Editor has no accessible main window yet. Finish opening it and try again.");
            var window = AutomationElement.FromHandle(handle);
            // Rechecks that the window element belongs to the verified process, because the handle
            // came from a separate Process snapshot.
            if (window.Current.ProcessId != targets[0].Id)
                return new(Array.Empty<UiNode>(), false, "Spec Editor window ownership changed. Try again.");

            var clock = Stopwatch.StartNew();
            // One cache request fetches name, type, bounds, offscreen flag, value and selection
            // state per element in a single cross-process call; the raw view keeps elements that
            // the control view would hide.
            var treeRequest = new CacheRequest { TreeScope = TreeScope.Element };
            treeRequest.Add(AutomationElement.NameProperty);
            treeRequest.Add(AutomationElement.ControlTypeProperty);
            treeRequest.Add(AutomationElement.BoundingRectangleProperty);
            treeRequest.Add(AutomationElement.IsOffscreenProperty);
            treeRequest.Add(ValuePattern.ValueProperty);
            treeRequest.Add(SelectionItemPattern.IsSelectedProperty);
            treeRequest.TreeScope = TreeScope.Element | TreeScope.Children;
            treeRequest.TreeFilter = Automation.RawViewCondition;
            // With the scope widened to Children, cachedWindow now carries its direct children,
            // which FindBrowserBoundary reuses at depth 0 without another request.
            var cachedWindow = window.GetUpdatedCache(treeRequest);
            var rootMs = clock.Elapsed.TotalMilliseconds;
            // The root width is the reference for the 40 and 60 percent width tests in
            // IsBoundaryLayout and CanCacheUpperSubtree.
            var rootWidth = Cached<Rect>(cachedWindow, AutomationElement.BoundingRectangleProperty).Width;
            var boundary = FindBrowserBoundary(cachedWindow, rootWidth, clock, out int boundaryRequests);
            double boundaryMs = clock.Elapsed.TotalMilliseconds - rootMs;
            // The boundary's top edge splits the window: elements at or below it belong to the
            // catalog browser and the rest to the edited part; an empty or zero-height rect leaves
            // catalog at positive infinity.
            double catalog = !boundary.IsEmpty && boundary.Height > 0 ? boundary.Top : double.PositiveInfinity;
            // Without a boundary, capture stops before walking any pane, so catalog rows can never
            // be read as the edited part.
            if (!double.IsFinite(catalog))
                return new(Array.Empty<UiNode>(), false,
                    string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"The Catalog Browser boundary was not exposed by the shallow layout scan ({boundaryRequests} container requests, {clock.Elapsed.TotalSeconds:F2}s). No property grids or catalog rows were searched."));

            treeRequest.TreeScope = TreeScope.Element | TreeScope.Children;
            treeRequest.TreeFilter = Automation.RawViewCondition;
            // The clone keeps the same properties but caches the whole subtree in the control
            // view, so one call per large upper pane replaces one request per container inside it.
            var upperRequest = treeRequest.Clone();
            upperRequest.TreeScope = TreeScope.Element | TreeScope.Subtree;
            upperRequest.TreeFilter = Automation.ControlViewCondition;

            var upper = new List<UiNode>();
            // Breadth-first queue; Full marks items whose properties and children already came
            // from a subtree request, so they need no further calls.
            var queue = new Queue<(AutomationElement Element, int ParentId, int Depth, bool Full)>();
            // The root enters with parent -1, which exempts it from the visibility and boundary
            // tests below.
            queue.Enqueue((cachedWindow, -1, 0, false));
            bool limit = false;
            string stop = "complete";
            int upperRequests = 0;
            double upperCaptureMs = 0;
            double comboProbeMs = 0;
            while (queue.Count > 0)
            {
                // Checked before each dequeue, so the list never grows past MaximumNodes and the
                // result is flagged as limited.
                if (upper.Count >= MaximumNodes || clock.Elapsed > CaptureBudget)
                {
                    limit = true;
                    stop = upper.Count >= MaximumNodes ? "node limit" : "time limit";
                    break;
                }
                var item = queue.Dequeue();
                // Items deeper than 40 are dropped while shallower queued items still run; the
                // flag still marks the capture as partial.
                if (item.Depth > 40) { limit = true; stop = "depth limit"; continue; }
                var element = item.Element;
                var bounds = Cached<Rect>(element, AutomationElement.BoundingRectangleProperty);
                // The root is always kept; other elements need to be on screen with non-empty,
                // positive-size bounds.
                bool visible = item.ParentId == -1 ||
                    (!Cached<bool>(element, AutomationElement.IsOffscreenProperty) &&
                     !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0);
                if (!visible) continue;
                string name = Cached<string>(element, AutomationElement.NameProperty) ?? "";
                // Elements whose top is at or below the boundary are not walked; only a "Catalog
                // Browser" header among them is recorded, as a Text node, so Parse can rebuild the
                // boundary.
                if (item.ParentId != -1 && bounds.Top >= catalog)
                {
                    if (name.Trim().Equals("Catalog Browser", StringComparison.OrdinalIgnoreCase))
                        upper.Add(new(upper.Count, item.ParentId, "ControlType.Text",
                            "Catalog Browser", "", bounds));
                    continue;
                }
                bool full = item.Full;
                // A large pane that lies wholly above the boundary is re-fetched with its whole
                // subtree, and its descendants inherit Full instead of costing a request each.
                if (!full && item.ParentId != -1 && CanCacheUpperSubtree(
                        bounds, rootWidth, catalog))
                {
                    double subtreeStarted = clock.Elapsed.TotalMilliseconds;
                    // This swaps in a freshly cached copy of the element, which is why bounds and
                    // name are read again from it.
                    element = element.GetUpdatedCache(upperRequest);
                    upperCaptureMs += clock.Elapsed.TotalMilliseconds - subtreeStarted;
                    full = true;
                    upperRequests++;
                    bounds = Cached<Rect>(element, AutomationElement.BoundingRectangleProperty);
                    // Guard against a layout/state change after the boundary request.
                    if (bounds.Bottom > catalog)
                    {
                        // The partial list is returned with an error, so Read fails instead of
                        // parsing it.
                        return new(upper, false,
                            "The editor layout changed during capture. Try Reload again.");
                    }
                    name = Cached<string>(element, AutomationElement.NameProperty) ?? "";
                }
                int id = upper.Count;
                // ProgrammaticName yields strings such as "ControlType.ComboBox", which every type
                // test in this class compares against.
                string type = ((AutomationIdentifier?)Cached<ControlType>(element,
                    AutomationElement.ControlTypeProperty))?.ProgrammaticName ?? "";
                string value = Cached<string>(element, ValuePattern.ValueProperty) ?? "";
                // A combo box with no cached value is asked live for its selection; only a single
                // selected item supplies the value, and the time spent is tallied separately.
                if (type == "ControlType.ComboBox" && value.Length == 0)
                {
                    double start = clock.Elapsed.TotalMilliseconds;
                    if (element.TryGetCurrentPattern(SelectionPattern.Pattern, out object pattern) &&
                        pattern is SelectionPattern selectionPattern &&
                        selectionPattern.Current.GetSelection() is [var selected])
                        value = selected.Current.Name ?? "";
                    comboProbeMs += clock.Elapsed.TotalMilliseconds - start;
                }
                // The id is fixed before the add, so the children enqueued below can refer to it
                // as their parent.
                upper.Add(new(id, item.ParentId, type, name, value, bounds,
                    Cached<bool>(element, SelectionItemPattern.IsSelectedProperty)));
                // Leaf-like types are not expanded, which saves a children request for each text,
                // button or similar element.
                if (type is not ("ControlType.Text" or "ControlType.Edit" or "ControlType.Image" or
                    "ControlType.Button" or "ControlType.CheckBox" or "ControlType.MenuItem" or
                    "ControlType.ScrollBar" or "ControlType.Separator"))
                {
                    // The root and Full items already hold cached children; any other container
                    // costs one raw-view children request.
                    var children = item.ParentId == -1 || full
                        ? element.CachedChildren
                        : element.GetUpdatedCache(treeRequest).CachedChildren;
                    foreach (AutomationElement child in children)
                    {
                        // Counting queued plus captured nodes stops enqueueing before the pending
                        // total could exceed MaximumNodes.
                        if (queue.Count + upper.Count >= MaximumNodes ||
                            clock.Elapsed > CaptureBudget)
                        {
                            limit = true;
                            stop = queue.Count + upper.Count >= MaximumNodes
                                ? "pending-node limit" : "time limit";
                            break;
                        }
                        // Children inherit the parent's Full flag, so descendants of a
                        // subtree-cached pane reuse that cache.
                        queue.Enqueue((child, id, item.Depth + 1, full));
                    }
                }
            }
            // If the walk never recorded the header, the rect found by the boundary scan is added
            // under the root (parent 0), so Parse still finds the boundary.
            if (double.IsFinite(catalog) && !upper.Any(n => n.Name == "Catalog Browser"))
                upper.Add(new(upper.Count, 0, "ControlType.Text", "Catalog Browser", "", boundary));
            // Error stays null even when the limit was hit; Read handles that case through
            // LimitReached.
            return new(upper, limit, null,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Capture {stop}: {upper.Count} nodes, {clock.Elapsed.TotalSeconds:F2}s; catalog boundary found: {double.IsFinite(catalog)}; boundary container requests: {boundaryRequests}; upper-pane subtree requests: {upperRequests}; root {rootMs:F0}ms; boundary {boundaryMs:F0}ms; upper subtree {upperCaptureMs:F0}ms; combo fallback {comboProbeMs:F0}ms."));
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Breadth-first search for a visible child named "Catalog Browser" that returns its bounds,
    /// descending only into wide layout containers, at most five levels deep, with at most 24
    /// container requests and within the shared budget; requests reports how many requests were
    /// made.
    /// </summary>
    private static Rect FindBrowserBoundary(AutomationElement cachedRoot, double rootWidth,
        Stopwatch clock, out int requests)
    {
        // Caches only the four properties needed to recognise the header and to judge layout
        // wrappers.
        var containerRequest = new CacheRequest { TreeScope = TreeScope.Element | TreeScope.Children, TreeFilter = Automation.RawViewCondition };
        containerRequest.Add(AutomationElement.NameProperty);
        containerRequest.Add(AutomationElement.ControlTypeProperty);
        containerRequest.Add(AutomationElement.BoundingRectangleProperty);
        containerRequest.Add(AutomationElement.IsOffscreenProperty);
        var queue = new Queue<(AutomationElement Element, int Depth)>();
        queue.Enqueue((cachedRoot, 0));
        requests = 0;
        while (queue.Count > 0 && requests < 24 && clock.Elapsed <= CaptureBudget)
        {
            var item = queue.Dequeue();
            // The root already carries its children; deeper containers need
            // one bounded shallow request each.
            var container = item.Depth == 0
                ? item.Element : item.Element.GetUpdatedCache(containerRequest);
            if (item.Depth != 0) requests++;
            foreach (AutomationElement child in container.CachedChildren)
            {
                var bounds = Cached<Rect>(child, AutomationElement.BoundingRectangleProperty);
                // Hidden or zero-size children are neither matched nor descended into.
                if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0 ||
                    Cached<bool>(child, AutomationElement.IsOffscreenProperty)) continue;
                // The first visible match in breadth-first order wins, so a shallower header is
                // preferred over a deeper one.
                if ((Cached<string>(child, AutomationElement.NameProperty) ?? "")
                    .Trim().Equals("Catalog Browser", StringComparison.OrdinalIgnoreCase))
                    return bounds;
                string type = ((AutomationIdentifier?)Cached<ControlType>(child,
                    AutomationElement.ControlTypeProperty))?.ProgrammaticName ?? "";
                // Only descend through plausible layout wrappers.
                if (item.Depth < 5 && queue.Count < 24 &&
                    IsBoundaryLayout(type, bounds, rootWidth))
                    queue.Enqueue((child, item.Depth + 1));
            }
        }
        // Rect.Empty signals that no header was found; Capture turns it into an infinite boundary
        // and fails.
        return Rect.Empty;
    }

    /// <summary>
    /// With a root 1000 wide, a Pane 400 wide and 101 tall qualifies but one 399 wide does not; a
    /// root width of zero or less rejects everything.
    /// </summary>
    internal static bool IsBoundaryLayout(string type, Rect bounds, double rootWidth) =>
        (type is "ControlType.Window" or "ControlType.Custom" or
                "ControlType.Pane" or "ControlType.Group") &&
        rootWidth > 0 && bounds.Width >= rootWidth * .40 && bounds.Height > 100;

    /// <summary>
    /// With root width 1000 and boundary top 600, a pane at top 100 that is 300 tall and 700 wide
    /// qualifies (bottom 400 ≤ 600, 700 &gt; 600, 300 &gt; 200); at width 600 it fails, because the
    /// width test is strict.
    /// </summary>
    internal static bool CanCacheUpperSubtree(Rect bounds, double rootWidth, double browserTop) =>
        double.IsFinite(browserTop) && double.IsFinite(rootWidth) && rootWidth > 0 &&
        !bounds.IsEmpty && bounds.Bottom <= browserTop && bounds.Width > rootWidth * .60 &&
        bounds.Height > 200;

    /// <summary>
    /// With ignoreDefaultValue true, an unsupported property yields a not-supported marker instead
    /// of a T and falls to default: null for string, false for bool, and a zero-size Rect that
    /// fails every positive-size check.
    /// </summary>
    private static T? Cached<T>(AutomationElement element, AutomationProperty property) =>
        element.GetCachedPropertyValue(property, true) is T value ? value : default;

    internal static EditorSnapshot Parse(IReadOnlyList<UiNode> nodes, bool limitReached = false)
    {
        // Read never passes true here; the flag only matters to other callers of this internal
        // method.
        if (limitReached)
            return Failure("Spec Editor's accessibility tree exceeded the capture limit. No partial selection was applied.");
        // Fewer than two nodes means at most the window root was captured, so no panes were
        // exposed.
        if (nodes.Count < 2)
            return Failure("Spec Editor does not expose its property panes through Windows accessibility. Select a valve size with visible properties and try Reload again; no live selection was read.");
        // Capture ids are unique list indexes, which ToDictionary requires.
        var byId = nodes.ToDictionary(n => n.Id);
        // The topmost "Catalog Browser" node sets the boundary; with none, Min over the single
        // default gives positive infinity.
        double catalog = nodes.Where(n => n.Name.Trim().Equals(
                "Catalog Browser", StringComparison.OrdinalIgnoreCase))
            .Select(n => n.Bounds.Top).DefaultIfEmpty(double.PositiveInfinity).Min();
        if (!double.IsFinite(catalog))
            return Failure("The Catalog Browser boundary was not exposed. Cannot safely distinguish the edited part from catalog search results. Show its header and try Reload again.");
        // Only positive-size nodes whose bottom lies at or above the boundary take part in label
        // and value matching.
        var upper = nodes.Where(n => n.Bounds.Bottom <= catalog && n.Bounds.Width > 0 && n.Bounds.Height > 0).ToList();

        var sizeLabels = FindSizeParameterLabels(upper, byId);
        var dynamicIds = sizeLabels.Select(n => n.Id).ToHashSet();
        var dynamicNames = sizeLabels.Select(n => n.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Holds both fixed and dynamic label names, so a value candidate whose name is itself a
        // label is rejected.
        var knownNames = new HashSet<string>(PropertyNames, StringComparer.OrdinalIgnoreCase);
        knownNames.UnionWith(dynamicNames);

        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var conflictingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The same label may appear more than once; repeated names are reconciled through the
        // checks below.
        foreach (var label in upper.Where(n => PropertyNames.Contains(n.Name.Trim()) || dynamicIds.Contains(n.Id)))
        {
            var name = label.Name.Trim();
            // FindRow picks the nearest row-shaped ancestor, and the candidates are the same-line
            // text, edit or combo nodes to the label's right inside it.
            var row = FindRow(label, byId);
            var candidates = row == null ? [] : ValueCandidates(label, row, upper, byId, knownNames);
            // When the label's own row holds no value, as with a label grid beside a separate
            // value grid, the value grid's row at the same position is tried.
            if (candidates.Count == 0)
            {
                var gridRow = FindPairedGridRow(label, upper, byId);
                if (gridRow != null) candidates = ValueCandidates(label, gridRow, upper, byId, knownNames);
            }
            if (candidates.Count == 0) continue;
            var first = candidates[0];
            // Only candidates aligned with the leftmost one (within 8 px, or nested with it)
            // count; if their texts differ, the label is marked conflicting rather than guessed.
            var texts = candidates
                .Where(n => Math.Abs(n.Bounds.Left - first.Bounds.Left) <= 8 ||
                    n.Bounds.Contains(first.Bounds) || first.Bounds.Contains(n.Bounds))
                .Select(ReadText).Distinct(StringComparer.Ordinal).ToList();
            if (texts.Count != 1) { conflictingNames.Add(name); continue; }
            // A dynamic size-parameter label that is not in the fixed list keeps only numeric
            // values, so "12.5" is kept and "n/a" is skipped.
            if (dynamicIds.Contains(label.Id) && !PropertyNames.Contains(name) &&
                !IsFiniteParameter(texts[0])) continue;
            // A later occurrence with a different text marks the name conflicting, while equal
            // repeats are harmless.
            if (properties.TryGetValue(name, out var existing) && existing != texts[0])
                conflictingNames.Add(name);
            else properties[name] = texts[0];
        }

        // Conflicting names are removed entirely, so neither of two disagreeing values survives.
        foreach (var name in conflictingNames) properties.Remove(name);
        // The description prefers the family long description, then the size long description,
        // then the short description.
        var description = Get(properties, "Long Description (Family)");
        if (description.Length == 0) description = Get(properties, "Long Description (Size)");
        if (description.Length == 0) description = Get(properties, "Short Description");
        // Selection evidence comes only from visible list items.
        var selectedValues = upper.Where(n => n.Selected && (n.Type.EndsWith(
                "ListItem", StringComparison.Ordinal) || n.Type.EndsWith(
                "DataItem", StringComparison.Ordinal)))
            .Select(ReadText).Where(text => text.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
        // The block is set only when exactly one distinct non-empty text comes from selected
        // ListItem or DataItem nodes; otherwise it stays empty.
        string block = selectedValues.Count == 1 ? selectedValues[0] : "";

        // These fixed size keys plus every dynamic size-parameter name count as size evidence for
        // the check below.
        var evidence = new[] { "L", "L1", "Length", "D1", "Actuator Height", "HA" }
            .Concat(dynamicNames);
        if (!evidence.Any(key => properties.TryGetValue(key, out var value) && value.Trim().Length > 0) &&
            !properties.ContainsKey("Block Name") || description.Length == 0)
            return Failure("Select a part size with its description and Size Parameters or Block Name visible, or copy the exact catalog size row.");

        // Any conflict fails the whole read even when description and evidence were found, and the
        // failure carries no properties.
        if (conflictingNames.Count != 0)
            return new(false, $"Repeated property labels had conflicting values ({string.Join(", ", conflictingNames)}). No selection was applied. Select one valve size and try Reload again.",
                "", "", new Dictionary<string, string>());
        // Success carries all matched properties; GeometryParameters keeps only dynamic size
        // parameters whose values parse as finite numbers.
        return new(true, "Read visible Spec Editor values for matching against the saved native catalog size.",
            description, block, properties)
        {
            GeometryParameters = properties.Where(p => dynamicNames.Contains(p.Key) && IsFiniteParameter(p.Value))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A candidate must lie inside the row, be a Text, Edit or ComboBox, start no more than 2 px
    /// left of the label's right edge, share its line, not carry a label name, have text, and not
    /// contain the label; sorting by left edge, then width, puts the nearest value first.
    /// </summary>
    private static List<UiNode> ValueCandidates(UiNode label, UiNode row, IReadOnlyList<UiNode> upper,
        IReadOnlyDictionary<int, UiNode> byId, ISet<string> allNames) => upper.Where(n =>
        n.Id != label.Id && IsDescendant(n, row.Id, byId) &&
        n.Type is "ControlType.Text" or "ControlType.Edit" or "ControlType.ComboBox" &&
        n.Bounds.Left >= label.Bounds.Right - 2 && SameLine(n.Bounds, label.Bounds) &&
        !allNames.Contains(n.Name.Trim()) && ReadText(n).Length > 0 &&
        !IsDescendant(label, n.Id, byId)).OrderBy(n => n.Bounds.Left)
        .ThenBy(n => n.Bounds.Width).ToList();

    /// <summary>
    /// For a label in a DataItem inside a DataGrid, returns the row at the same index in the single
    /// value grid beside it, only when both grids have equally many rows and each pair lines up
    /// within 2 px in top and height; a label in the third of five rows maps to the third value
    /// row.
    /// </summary>
    private static UiNode? FindPairedGridRow(UiNode label, IReadOnlyList<UiNode> upper,
        IReadOnlyDictionary<int, UiNode> byId)
    {
        var sourceGrid = Ancestor(label, "ControlType.DataGrid", byId);
        var sourceRow = Ancestor(label, "ControlType.DataItem", byId);
        if (sourceGrid == null || sourceRow == null) return null;
        var adjacent = FindAdjacentValueGrids(sourceGrid, upper);
        // Zero or several adjacent grids return null rather than picking one.
        if (adjacent.Count != 1) return null;
        var labels = upper.Where(n => n.ParentId == sourceGrid.Id &&
            n.Type == "ControlType.DataItem").OrderBy(n => n.Bounds.Top).ToList();
        var values = upper.Where(n => n.ParentId == adjacent[0].Id &&
            n.Type == "ControlType.DataItem").OrderBy(n => n.Bounds.Top).ToList();
        // Rows are compared using direct DataItem children of each grid only.
        if (labels.Count == 0 || labels.Count != values.Count) return null;
        for (int i = 0; i < labels.Count; i++)
            if (Math.Abs(labels[i].Bounds.Top - values[i].Bounds.Top) > 2 ||
                Math.Abs(labels[i].Bounds.Height - values[i].Bounds.Height) > 2) return null;
        int index = labels.FindIndex(n => n.Id == sourceRow.Id);
        return index < 0 ? null : values[index];
    }

    /// <summary>
    /// A grid qualifies if it shares the source's parent, starts between 1 px overlapping and 8 px
    /// right of the source's right edge, matches top and height within 2 px, and is 80 to 125
    /// percent of its width; a source ending at x=300 pairs with a 220-wide grid at x=305 when the
    /// source is 200 wide.
    /// </summary>
    private static List<UiNode> FindAdjacentValueGrids(UiNode sourceGrid, IReadOnlyList<UiNode> upper) =>
        upper.Where(n => n.Type == "ControlType.DataGrid" && n.ParentId == sourceGrid.ParentId &&
            n.Id != sourceGrid.Id && n.Bounds.Left - sourceGrid.Bounds.Right is >= -1 and <= 8 &&
            Math.Abs(n.Bounds.Top - sourceGrid.Bounds.Top) <= 2 &&
            Math.Abs(n.Bounds.Height - sourceGrid.Bounds.Height) <= 2 &&
            n.Bounds.Width / sourceGrid.Bounds.Width is >= .8 and <= 1.25).ToList();

    /// <summary>
    /// For each "Size Parameters" header, finds its enclosing Custom band and the single label grid
    /// stacked directly below that band whose one adjacent value grid also sits there;
    /// identifier-like Text nodes in that grid that have a paired value row become size-parameter
    /// labels.
    /// </summary>
    private static List<UiNode> FindSizeParameterLabels(IReadOnlyList<UiNode> upper,
        IReadOnlyDictionary<int, UiNode> byId)
    {
        var result = new List<UiNode>();
        foreach (var header in upper.Where(n => n.Type == "ControlType.Text" &&
            n.Name.Trim().Equals("Size Parameters", StringComparison.OrdinalIgnoreCase)))
        {
            var band = Ancestor(header, "ControlType.Custom", byId);
            // The band must be a thin strip, at most 50 tall, that actually contains the header.
            if (band == null || band.Bounds.Height > 50 || !band.Bounds.Contains(header.Bounds)) continue;
            // A stacked grid shares the band's parent, starts within 3 px of the band's bottom,
            // and stays within the band's horizontal extent plus 2 px.
            bool StackedGrid(UiNode grid) => grid.ParentId == band.ParentId &&
                Math.Abs(grid.Bounds.Top - band.Bounds.Bottom) <= 3 &&
                grid.Bounds.Left >= band.Bounds.Left - 2 &&
                grid.Bounds.Right <= band.Bounds.Right + 2;
            var grids = upper.Where(n => n.Type == "ControlType.DataGrid" && StackedGrid(n))
                .Where(n => FindAdjacentValueGrids(n, upper).Count == 1 &&
                    FindAdjacentValueGrids(n, upper).All(StackedGrid))
                .ToList();
            // Zero or several stacked grids skip this header entirely.
            if (grids.Count != 1) continue;
            var grid = grids[0];
            result.AddRange(upper.Where(n => n.Type == "ControlType.Text" &&
                IsParameterIdentifier(n.Name.Trim()) && IsDescendant(n, grid.Id, byId) &&
                FindPairedGridRow(n, upper, byId) != null));
        }
        return result;
    }

    /// <summary>
    /// Accepts 1 to 128 ASCII letters, digits and underscores that do not start with a digit: "D1"
    /// and "_x" pass, "1D" and "Pipe OD" fail.
    /// </summary>
    private static bool IsParameterIdentifier(string text) => text is { Length: > 0 and <= 128 } &&
        (char.IsAsciiLetter(text[0]) || text[0] == '_') &&
        text.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>
    /// Tries invariant culture first, then the current culture: "12.5" parses invariantly, and
    /// "12,5" fails there but parses as 12.5 in a comma-decimal culture; "NaN" parses but is
    /// rejected as not finite.
    /// </summary>
    private static bool IsFiniteParameter(string text) =>
        (double.TryParse(text, System.Globalization.NumberStyles.Float,
             System.Globalization.CultureInfo.InvariantCulture, out double invariant) ||
         double.TryParse(text, System.Globalization.NumberStyles.Float,
             System.Globalization.CultureInfo.CurrentCulture, out invariant)) &&
        double.IsFinite(invariant);

    /// <summary>
    /// Walks parent links for at most 42 steps and returns the nearest ancestor of the given type;
    /// the cap bounds the walk.
    /// </summary>
    private static UiNode? Ancestor(UiNode child, string type, IReadOnlyDictionary<int, UiNode> byId)
    {
        for (int i = 0; i < 42 && byId.TryGetValue(child.ParentId, out var parent); i++)
        {
            if (parent.Type == type) return parent;
            child = parent;
        }
        return null;
    }
    /// <summary>
    /// A missing key reads as an empty string, which the description fallbacks test for.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> properties, string key) =>
        properties.TryGetValue(key, out var value) ? value : "";
    /// <summary>
    /// A non-empty Value wins over Name, and the chosen text is trimmed.
    /// </summary>
    private static string ReadText(UiNode node) =>
        (node.Value.Length > 0 ? node.Value : node.Name).Trim();

    /// <summary>
    /// Climbs up to 12 ancestors and returns the first row-shaped one: no taller than the larger of
    /// 50 and 2.5 times the label height, and more than 20 px wider and further right than the
    /// label; a 20 px label gives a 50 px cap and a 30 px label gives 75.
    /// </summary>
    private static UiNode? FindRow(UiNode label, IReadOnlyDictionary<int, UiNode> nodes)
    {
        int parentId = label.ParentId;
        for (int depth = 0; depth < 12 && nodes.TryGetValue(parentId, out var candidate); depth++)
        {
            if (candidate.Bounds.Height <= Math.Max(50, label.Bounds.Height * 2.5) &&
                candidate.Bounds.Width > label.Bounds.Width + 20 &&
                candidate.Bounds.Right > label.Bounds.Right + 20)
                return candidate;
            parentId = candidate.ParentId;
        }
        return null;
    }

    /// <summary>
    /// Follows parent links for up to 42 levels; a node does not count as its own descendant.
    /// </summary>
    private static bool IsDescendant(UiNode node, int ancestor, IReadOnlyDictionary<int, UiNode> nodes)
    {
        for (int i = 0; i < 42 && nodes.TryGetValue(node.ParentId, out var parent); i++)
        {
            if (parent.Id == ancestor) return true;
            node = parent;
        }
        return false;
    }

    /// <summary>
    /// Compares vertical centres with a tolerance of the larger of 3 and 35 percent of the shorter
    /// height; heights 20 and 24 give 7, so centres 110 and 116 match but 110 and 118 do not.
    /// </summary>
    private static bool SameLine(Rect a, Rect b) =>
        Math.Abs(a.Top + a.Height / 2 - (b.Top + b.Height / 2)) <=
            Math.Max(3, Math.Min(a.Height, b.Height) * 0.35);

    /// <summary>
    /// A failure carries an empty description, an empty block and an empty property map.
    /// </summary>
    private static EditorSnapshot Failure(string message) =>
        new(false, message, "", "", new Dictionary<string, string>());
}
