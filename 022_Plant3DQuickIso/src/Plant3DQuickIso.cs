/*
 * Lets the user pick objects in a Plant 3D drawing, maps each pick to its pipeline line group, and
 * starts the built-in PLANTQUICKISO command in Line mode for those groups' line numbers. A second
 * entry point does the same for PLANTPRODUCTIONISO. The native command opens its own dialog, so a
 * preselector polls on a WinForms timer, finds that dialog through reflection and checks the
 * requested line numbers in it. Group resolution goes from entity to DataLinks row id, then to
 * line group id through the entity tag or row relationships, then to a display name. The
 * preselector keeps static state that each Arm call resets, and the icons are built as frozen WPF
 * drawings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dTagUtil;
using Autodesk.ProcessPower.ProjectManager;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Image = System.Windows.Controls.Image;

namespace Plant3DQuickIso
{
    public static class Commands
    {
        /// <summary>
        /// Registered under the group name PLANTQUICKISO with the global name PQUICKISO2.
        /// UsePickSet lets the command start with objects the user has already selected.
        /// </summary>
        [CommandMethod("PLANTQUICKISO", "PQUICKISO2", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public static void QuickIsoFromPipelineGroup()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // Without an active drawing there is no editor to report to, so the command ends
            // silently.
            if (document is null) return;
            Editor editor = document.Editor;
            try
            {
                PromptSelectionOptions selectionOptions = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect one or more objects on the pipeline groups for Quick Iso: "
                };
                PromptSelectionResult selection = editor.GetSelection(selectionOptions);
                // A cancelled or empty selection ends the command without a message.
                if (selection.Status != PromptStatus.OK || selection.Value is null) return;

                // Keyed by line group id so that several picks on one group collapse to a single
                // entry. TryAdd keeps the first result, so three elbows on group 57 give one
                // entry.
                Dictionary<int, PipelineGroupSelectionResult> resolvedGroups = new();
                List<string> diagnostics = new();
                foreach (SelectedObject selectedObject in selection.Value)
                {
                    PipelineGroupSelectionResult resolved = PipelineGroupSelection.Resolve(document.Database, selectedObject.ObjectId);
                    if (resolved.Success) resolvedGroups.TryAdd(resolved.LineGroupId, resolved);
                    else if (!string.IsNullOrWhiteSpace(resolved.Message)) diagnostics.Add(resolved.Message);
                }

                if (resolvedGroups.Count == 0)
                {
                    // Only the first diagnostic is shown, and only when nothing resolved. When at
                    // least one group resolves, failures from the other picks are dropped without
                    // a message.
                    string reason = diagnostics.FirstOrDefault() ?? "no P3dLineGroup could be resolved from the selection.";
                    editor.WriteMessage($"\nQuick Iso: {reason}\n");
                    return;
                }

                // Names are de-duplicated and sorted case-insensitively, so "10-P-001" and
                // "10-p-001" count once. Two groups that share a tag also merge here.
                List<string> lineNames = resolvedGroups.Values
                    .Select(group => group.DisplayName)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (lineNames.Count == 0)
                {
                    editor.WriteMessage("\nQuick Iso: the selected pipeline groups do not have a line number/tag.\n");
                    return;
                }

                // The status text is either an error reason or the success summary, and it is
                // printed in both cases.
                if (!TryOpenFromLineNumbers(lineNames, out string status))
                {
                    editor.WriteMessage($"\nQuick Iso: {status}\n");
                    return;
                }

                editor.WriteMessage($"\n{status}\n");
            }
            catch (Exception exception)
            {
                // Any failure is reported on the command line rather than rethrown into AutoCAD.
                editor.WriteMessage($"\nQuick Iso error: {exception.Message}\n");
            }
        }

        /// <summary>
        /// Cleans the names the same way the command does: blanks removed, trimmed, de-duplicated
        /// and sorted. It returns false with a reason when there is no drawing or no usable name.
        /// On success it only queues the native command, so the dialog has not appeared yet when
        /// this returns.
        /// </summary>
        public static bool TryOpenFromLineNumbers(IEnumerable<string> lineNumbers, out string message)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) { message = "no active drawing was found."; return false; }
            List<string> names = lineNumbers.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0) { message = "no valid line numbers were supplied."; return false; }
            // Clears the pickfirst set so the queued native command starts without the objects the
            // user picked for this command.
            document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
            // Must run before SendStringToExecute. The queued string only runs after the current
            // command ends, and the timer armed here then waits for the dialog that command opens.
            NativeLineNumberDialogPreselector.Arm(names, document.Editor);
            // "_." calls the built-in English command name, even if the command has been
            // redefined. "_Line" picks the Line number option, and each trailing space acts as
            // Enter. The flags activate the document and turn off echo.
            document.SendStringToExecute("_.PLANTQUICKISO _Line ", true, false, false);
            message = $"Quick Iso: opening Line number mode with {names.Count:n0} pipeline group(s): {string.Join(", ", names)}";
            return true;
        }

        /// <summary>
        /// Same cleaning and queuing as TryOpenFromLineNumbers, but it arms the preselector for the
        /// Production Iso dialog. That command is sent without a Line option.
        /// </summary>
        public static bool TryOpenProductionIsoFromLineNumbers(IEnumerable<string> lineNumbers, out string message)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) { message = "no active drawing was found."; return false; }
            List<string> names = lineNumbers.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0) { message = "no valid line numbers were supplied."; return false; }
            document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
            NativeLineNumberDialogPreselector.Arm(names, document.Editor, NativeIsoDialog.ProductionIso);
            document.SendStringToExecute("_.PLANTPRODUCTIONISO ", true, false, false);
            message = $"Production Iso: opening with {names.Count:n0} pipeline group(s): {string.Join(", ", names)}";
            return true;
        }
    }

    /// <summary>Builds the Quick Iso and Production Iso icons as WPF images.</summary>
    public static class IsoIconFactory
    {
        /// <summary>
        /// Both icons are drawn on a 20×20 design grid and scaled to the requested pixel size.
        /// </summary>
        public static ImageSource CreateQuickIso(int size) =>
            Create(size, DrawQuickIso);

        public static ImageSource CreateProductionIso(int size) =>
            Create(size, DrawProductionIso);

        private static ImageSource Create(int size, Action<DrawingContext> draw)
        {
            // Zero or negative sizes are rejected before any drawing is built.
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            // Scales the 20-unit design grid to the target size; for example, size 32 gives a
            // factor of 1.6.
            DrawingGroup drawing = new()
            {
                Transform = new ScaleTransform(size / 20d, size / 20d)
            };
            using (DrawingContext context = drawing.Open())
            {
                // An invisible full-grid rectangle fixes the drawing bounds to 0..20. Without it,
                // a DrawingImage sizes itself to the shapes' own bounds, which would shift and
                // crop the icon.
                context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 20, 20));
                draw(context);
            }
            // Freezing makes the drawing and the image immutable, so they can be shared and used
            // from other threads.
            drawing.Freeze();

            DrawingImage image = new(drawing);
            image.Freeze();
            return image;
        }

        private static void DrawQuickIso(DrawingContext context)
        {
            // Page outline with a folded corner; the next path draws the fold line, and the filled
            // accent shape sits on the page.
            context.DrawGeometry(Brushes.White, InkPen, Geometry.Parse("M3,1 L13,1 L18,6 L18,19 L3,19 Z"));
            context.DrawGeometry(null, InkPen, Geometry.Parse("M13,1 L13,6 L18,6"));
            context.DrawGeometry(Accent, null, Geometry.Parse("M10.5,6.5 L6.5,12 L10,12 L8.2,17 L15,10.3 L11.5,10.3 Z"));
        }

        private static void DrawProductionIso(DrawingContext context)
        {
            // Two stacked sheets with a check mark.
            context.DrawGeometry(Brushes.White, InkPen, Geometry.Parse("M1.5,4 L11.5,4 L16,8.5 L16,19 L1.5,19 Z"));
            // The front sheet is drawn after the back one so it overlaps it, then its corner fold
            // and the accent check mark are drawn.
            context.DrawGeometry(Brushes.White, InkPen, Geometry.Parse("M4.5,1 L13.5,1 L18,5.5 L18,16.5 L4.5,16.5 Z"));
            context.DrawGeometry(null, InkPen, Geometry.Parse("M13.5,1 L13.5,5.5 L18,5.5"));
            context.DrawGeometry(null, AccentPen, Geometry.Parse("M8,11.5 L11,14.5 L16.5,8.5"));
        }

        private static Brush FrozenBrush(byte red, byte green, byte blue)
        {
            SolidColorBrush brush = new(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        private static Pen FrozenPen(Brush brush, double thickness)
        {
            Pen pen = new(brush, thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Static initializers run in textual order, so the brushes must stay above the pens that
        /// use them. Moving the pens first would pass null brushes.
        /// </summary>
        private static readonly Brush Ink = FrozenBrush(49, 63, 79);
        private static readonly Brush Accent = FrozenBrush(44, 154, 92);
        private static readonly Pen InkPen = FrozenPen(Ink, 1.45);
        private static readonly Pen AccentPen = FrozenPen(Accent, 2.0);
    }

    /// <summary>
    /// Holds one pending request at a time. All state is guarded by SyncRoot, and a WinForms timer
    /// raises Tick on the UI thread that owns the native dialog.
    /// </summary>
    internal static class NativeLineNumberDialogPreselector
    {
        private static readonly object SyncRoot = new();
        private static List<string> _lineNumbers = new();
        private static Autodesk.AutoCAD.EditorInput.Editor _editor;
        private static System.Windows.Forms.Timer _timer;
        private static NativeIsoDialog _dialogKind;
        private static int _attempts;
        /// <summary>
        /// At a 100 ms interval this gives about 10 seconds for the dialog to appear.
        /// </summary>
        private const int MaximumAttempts = 100;

        public static void Arm(IEnumerable<string> lineNumbers, Autodesk.AutoCAD.EditorInput.Editor editor, NativeIsoDialog dialogKind = NativeIsoDialog.QuickIso)
        {
            lock (SyncRoot)
            {
                // Cancels any earlier request first. StopTimer also clears all fields, so the new
                // values must be assigned after it.
                StopTimer();
                // The callers shown already trim and sort the names. Here only blanks and
                // case-insensitive duplicates are removed, and order is kept.
                _lineNumbers = lineNumbers.Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                _editor = editor;
                _dialogKind = dialogKind;
                _attempts = 0;
                _timer = new System.Windows.Forms.Timer { Interval = 100 };
                _timer.Tick += OnTick;
                _timer.Start();
            }
        }

        /// <summary>
        /// Each tick counts one attempt, looks up the native command type, reads the static field
        /// that holds the dialog, and acts only once that dialog is visible.
        /// </summary>
        private static void OnTick(object sender, EventArgs eventArgs)
        {
            lock (SyncRoot)
            {
                _attempts++;
                Type commandsType = FindCommandsType();
                // The static field to read depends on which dialog was armed.
                FieldInfo field = _dialogKind == NativeIsoDialog.ProductionIso ? commandsType?.GetField("dialogProdIsoCreate_", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : commandsType?.GetField("dialogSelectQuickIso_", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                object dialog = field?.GetValue(null);
                if (!IsDialogVisible(dialog))
                {
                    // While attempts remain, the tick just waits for the next interval. On the
                    // last attempt it warns the user and stops.
                    if (_attempts < MaximumAttempts) return;
                    _editor?.WriteMessage("\nQuick Iso: the native Line number dialog was not detected. Select the requested lines manually.\n");
                    StopTimer();
                    return;
                }

                try
                {
                    // Looked up by exact signature taking List<string>, which matches the type of
                    // _lineNumbers passed below.
                    MethodInfo setCheckedListBox = dialog.GetType().GetMethod(
                        "setCheckedListBox_Lines",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(List<string>) },
                        null);
                    if (setCheckedListBox is null)
                        throw new MissingMethodException(dialog.GetType().FullName, "setCheckedListBox_Lines");

                    setCheckedListBox.Invoke(dialog, new object[] { _lineNumbers });
                    MethodInfo onlyChecked = dialog.GetType().GetMethod(
                        "setFilterOnlyChecked",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(bool) },
                        null);
                    // The filter call is optional. If the method is absent, the lines are still
                    // checked but the list is not filtered.
                    onlyChecked?.Invoke(dialog, new object[] { true });
                    // Stopping after success applies the preselection exactly once per Arm.
                    StopTimer();
                }
                catch (Exception exception)
                {
                    // GetBaseException unwraps the TargetInvocationException that reflection
                    // Invoke wraps around errors.
                    _editor?.WriteMessage($"\nQuick Iso: line numbers could not be preselected ({exception.GetBaseException().Message}). Select them in the native dialog.\n");
                    StopTimer();
                }
            }
        }

        /// <summary>
        /// The dialog may be a WinForms Form or a WPF Window. Null or any other type counts as not
        /// visible, which also covers a command type or field that could not be found.
        /// </summary>
        private static bool IsDialogVisible(object dialog)
        {
            if (dialog is System.Windows.Forms.Form form && form.Visible) return true;
            if (dialog is System.Windows.Window window && window.IsVisible) return true;
            return false;
        }

        /// <summary>
        /// Scans every loaded assembly on each tick. It returns null until the assembly holding
        /// that type is loaded, and that tick then counts as a failed attempt.
        /// </summary>
        private static Type FindCommandsType()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("Autodesk.ProcessPower.PnP3dIsoUI.Commands", throwOnError: false);
                if (type is not null) return type;
            }
            return null;
        }

        /// <summary>
        /// Also resets the request state, so a stopped preselector holds no editor or names. Both
        /// callers hold SyncRoot when they call this.
        /// </summary>
        private static void StopTimer()
        {
            if (_timer is not null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer.Dispose();
                _timer = null;
            }
            _lineNumbers = new List<string>();
            _editor = null;
            _dialogKind = NativeIsoDialog.QuickIso;
            _attempts = 0;
        }
    }

    internal static partial class PipelineGroupSelection
    {
        /// <summary>
        /// Runs the lookup chain: project part, row id, line group id, part rows, drawing objects,
        /// display name. It stops at the first step that yields nothing and returns a Fail result
        /// with a message for that step.
        /// </summary>
        public static PipelineGroupSelectionResult Resolve(Database database, ObjectId selectedObjectId)
        {
            DataLinksManager dataLinksManager;
            PnPDatabase plantDatabase;
            try
            {
                // The "Piping" indexer or the project may throw when no project is loaded, so that
                // case gives the same failure as a null.
                Project project = PlantApplication.CurrentProject?.ProjectParts?["Piping"];
                dataLinksManager = project?.DataLinksManager;
                plantDatabase = dataLinksManager?.GetPnPDatabase();
            }
            catch
            {
                return PipelineGroupSelectionResult.Fail("no loaded Plant 3D Piping project part was found.");
            }
            if (dataLinksManager is null || plantDatabase is null)
                return PipelineGroupSelectionResult.Fail("no loaded Plant 3D Piping project part was found.");

            // A row id of zero or below means the entity has no DataLinks row in this project.
            int rowId = FindRowId(dataLinksManager, selectedObjectId);
            if (rowId <= 0) return PipelineGroupSelectionResult.Fail("the selected object is not linked to the active Piping project.");
            int lineGroupId = ResolveLineGroupId(dataLinksManager, selectedObjectId, rowId);
            if (lineGroupId <= 0) return PipelineGroupSelectionResult.Fail("a P3dLineGroup could not be resolved from the selected object.");

            // The part row ids of the group are passed on to the model space search together with
            // the group id.
            HashSet<int> partRowIds = FindPartRowIds(plantDatabase, lineGroupId);
            List<ObjectId> objectIds = FindObjectsInModelSpace(database, dataLinksManager, lineGroupId, partRowIds);
            if (objectIds.Count == 0)
                return PipelineGroupSelectionResult.Fail("no graphical components from the pipeline group were found in the active drawing.");

            string displayName = ReadGroupDisplayName(plantDatabase, lineGroupId);
            // Falls back to the numeric group id, so a successful result always has a non-empty
            // display name.
            if (string.IsNullOrWhiteSpace(displayName)) displayName = lineGroupId.ToString();
            return PipelineGroupSelectionResult.Ok(lineGroupId, displayName, objectIds);
        }

        /// <summary>
        /// Tries the group id stored on the entity first, then searches the row's relationships. It
        /// returns -1 when neither finds a group.
        /// </summary>
        private static int ResolveLineGroupId(
            DataLinksManager dataLinksManager,
            ObjectId objectId,
            int rowId)
        {
            try
            {
                int fromGeometryTag = PnP3dTagFormat.lineGroupIdFromObjId(objectId);
                if (fromGeometryTag > 0) return fromGeometryTag;
            }
            catch
            {
                // Not every Plant 3D component stores the parent group on the AutoCAD entity.
            }

            try
            {
                // Each relationship role is read by name. The first related row, other than the
                // entity's own, whose class is a line group wins.
                PnPRelationship[] relationships = dataLinksManager.GetPnPDatabase().SelectRowRelationships(rowId);
                foreach (PnPRelationship relationship in relationships)
                {
                    PnPRelationshipType type;
                    try { type = relationship.RelationshipType; }
                    catch { continue; }
                    if (type is null) continue;

                    // Plant 3D stores every relationship role explicitly; do not assume role A is the group role.
                    foreach (PnPRoleType role in type.RoleTypes)
                    {
                        int candidateRowId;
                        try { candidateRowId = relationship[role.Name]; }
                        catch { continue; }
                        // Skips empty ids and the entity's own row, which appears in its own
                        // relationships.
                        if (candidateRowId <= 0 || candidateRowId == rowId) continue;

                        try
                        {
                            string className = dataLinksManager.GetObjectClassname(candidateRowId);
                            if (IsLineGroupClass(className)) return candidateRowId;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Returns an empty set if the relationship table, either column, or the query is
        /// unavailable.
        /// </summary>
        private static HashSet<int> FindPartRowIds(PnPDatabase database, int lineGroupId)
        {
            HashSet<int> partRowIds = new();
            try
            {
                PnPTable table = database.Tables["P3dLineGroupPartRelationship"];
                if (table is null) return partRowIds;
                // Column names are matched case-insensitively, and the table's own casing is used
                // in the filter, for example "LineGroup=57".
                string lineGroupColumn = FindColumnName(table, "LineGroup");
                string partColumn = FindColumnName(table, "Part");
                if (lineGroupColumn is null || partColumn is null) return partRowIds;

                foreach (PnPRow row in table.Select($"{lineGroupColumn}={lineGroupId}"))
                {
                    int partRowId = ReadInt(row, partColumn);
                    if (partRowId > 0) partRowIds.Add(partRowId);
                }
            }
            catch { }
            return partRowIds;
        }

        /// <summary>
        /// Any exception from the DataLinks lookup is turned into -1, which Resolve treats as not
        /// linked.
        /// </summary>
        private static int FindRowId(DataLinksManager dataLinksManager, ObjectId objectId)
        {
            try { return dataLinksManager.FindAcPpRowId(objectId); }
            catch { return -1; }
        }

        /// <summary>
        /// Tries two table names and then the Tag, LineNumberTag and Number columns of the first
        /// matching row. The first non-blank trimmed value is returned, otherwise an empty string.
        /// </summary>
        private static string ReadGroupDisplayName(PnPDatabase database, int lineGroupId)
        {
            foreach (string tableName in new[] { "P3dLineGroup", "P3dLineGroups" })
            {
                PnPTable table;
                try { table = database.Tables[tableName]; }
                catch { continue; }
                if (table is null) continue;

                PnPRow[] rows;
                try { rows = table.Select($"PnPID={lineGroupId}"); }
                catch { continue; }
                if (rows.Length == 0) continue;

                foreach (string candidateColumn in new[] { "Tag", "LineNumberTag", "Number" })
                {
                    try
                    {
                        string value = rows[0][candidateColumn]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                    catch { }
                }
            }
            return "";
        }

        private static string FindColumnName(PnPTable table, string expectedName)
        {
            foreach (PnPColumn column in table.Columns)
                if (string.Equals(column.Name, expectedName, StringComparison.OrdinalIgnoreCase)) return column.Name;
            return null;
        }

        /// <summary>
        /// Accepts int, long or text values. A long above int.MaxValue, such as 3000000000, falls
        /// through to the text parse, which fails and gives -1. Null, DBNull and read errors also
        /// give -1.
        /// </summary>
        private static int ReadInt(PnPRow row, string columnName)
        {
            try
            {
                object value = row[columnName];
                if (value is null || value == DBNull.Value) return -1;
                if (value is int intValue) return intValue;
                if (value is long longValue && longValue <= int.MaxValue) return (int)longValue;
                return int.TryParse(value.ToString(), out int parsed) ? parsed : -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Keeps only letters and digits, so "[P3dLineGroup]" becomes "P3dLineGroup". A null name
        /// throws here, and the caller's catch skips that candidate.
        /// </summary>
        private static bool IsLineGroupClass(string className)
        {
            // Accept exact DataLinks/PnP class identifiers while tolerating bracketed SQL-style names.
            string normalized = new string(className.Where(char.IsLetterOrDigit).ToArray());
            return normalized.Equals("P3dLineGroup", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("P3dLineGroups", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Result of one pick. Ok carries an empty message, and Fail carries id -1, an empty name and
    /// no object ids. QuickIsoFromPipelineGroup keeps only the successful results.
    /// </summary>
    internal sealed record PipelineGroupSelectionResult(
        bool Success,
        int LineGroupId,
        string DisplayName,
        IReadOnlyList<ObjectId> ObjectIds,
        string Message)
    {
        public static PipelineGroupSelectionResult Ok(
            int lineGroupId,
            string displayName,
            IReadOnlyList<ObjectId> objectIds) =>
            new PipelineGroupSelectionResult(true, lineGroupId, displayName, objectIds, "");

        public static PipelineGroupSelectionResult Fail(string message) =>
            new PipelineGroupSelectionResult(false, -1, "", Array.Empty<ObjectId>(), message);
    }
}
