/*
 * Lets a user view and change Plant 3D and P&ID object properties from the AutoCAD command line,
 * or through the Quick Edit palette. Every command method passes the license check first and then
 * requires at least one active project context. It collects object ids from the pick-first set or
 * a prompt and loads them with PlantObjectLoader inside a transaction. It then resolves per-class
 * settings from the document's merged config and writes values through DrawingLinkedPropertyWriter
 * in a separate transaction, copying each stored value into the in-memory PlantObjectData
 * afterwards. The numbering commands loop over single picks and advance a digit-string counter
 * after each successful write, and QEDITDIAG prints a per-object resolution report instead of
 * editing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Plant3DQuickEdit.Config;
using Plant3DQuickEdit.Plant;
using Plant3DQuickEdit.UI;
using Plant3DToolkit.Licensing;

namespace Plant3DQuickEdit
{
    /// <summary>
    /// Holds only static members; AutoCAD finds the entry points through their CommandMethod
    /// attributes, and every entry point returns early when CheckLicense fails.
    /// </summary>
    public class QuickEditCommand
    {
        /// <summary>
        /// Returns the guard's verdict and sends any guard message to the active document's command
        /// line, prefixed with a newline.
        /// </summary>
        private static bool CheckLicense()
        {
            // With no open document the editor is null, so guard messages are dropped without an
            // error.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            return FeatureLicenseGuard.EnsureLicensed(msg =>
            {
                ed?.WriteMessage($"\n{msg}");
            });
        }

        /// <summary>Opens the Quick Edit modeless property-editing window.</summary>
        [CommandMethod("QEDIT", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void QuickEdit()
        {
            if (!CheckLicense()) return;
            // The bool result is not needed here; OpenQuickEditPalette has already written its own
            // status message.
            OpenQuickEditPalette();
        }

        /// <summary>Alias for QEDIT.</summary>
        [CommandMethod("PPROP", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void PropertyPalette()
        {
            if (!CheckLicense()) return;
            OpenQuickEditPalette();
        }

        /// <summary>Configure columns and properties visible in Quick Edit for selected objects.</summary>
        [CommandMethod("QEDITPROPS", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        [CommandMethod("PPROPCONFIG", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void QuickEditProperties()
        {
            if (!CheckLicense()) return;
            // When the palette already holds objects, it is shown and the dialog opens on those
            // objects, without touching the current selection.
            var palette = PaletteManager.GetExisting();
            if (palette?.HasLoadedObjects == true)
            {
                PaletteManager.Show();
                palette.OpenPropertySelectionDialog();
                return;
            }

            // False means no document, no project, or nothing loadable in the pick-first set. True
            // without a pick-first set still opens the dialog, on a palette with no objects.
            if (OpenQuickEditPalette())
            {
                PaletteManager.GetExisting()?.OpenPropertySelectionDialog();
            }
        }

        /// <summary>Set a Plant 3D property value by typing the property name and new value.</summary>
        [CommandMethod("QEDITSET", CommandFlags.UsePickSet)]
        public static void QuickEditSet()
        {
            if (!CheckLicense()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            var ed = doc.Editor;

            // The project check runs before any prompt, so the user is never asked to select
            // objects that could not be resolved.
            if (ObjectPropertyResolver.GetActiveProjectContexts().Count == 0)
            {
                ed.WriteMessage("\nQEDITSET: No Plant 3D project is currently loaded.\n");
                return;
            }

            // A pick-first set is used as it stands, with no prompt; an empty list means the
            // prompt was cancelled.
            var selectedIds = GetSelectedObjectIds(ed, "\nSelect one Plant 3D / P&ID object: ");
            if (selectedIds.Count == 0) return;
            // A multi-object selection is rejected rather than trimmed to its first id.
            if (selectedIds.Count > 1)
            {
                ed.WriteMessage("\nQEDITSET: Select exactly one object.\n");
                return;
            }

            // On failure, TryLoadSingleObject has already written the message.
            if (!TryLoadSingleObject(doc, selectedIds[0], "QEDITSET", out var obj)) return;

            // Get available properties for this object (writable only)
            var resolved = ResolveSettings(ConfigStore.LoadMergedForDocument(doc), obj!);
            // quickOnly is false, so every writable property is offered, not only the palette's
            // Quick Edit columns.
            var writableProps = GetWritableProperties(obj!, resolved, quickOnly: false);

            if (writableProps.Count == 0)
            {
                ed.WriteMessage("\nQEDITSET: No editable properties found on this object.\n");
                return;
            }

            // Use integer prompt to select a property number
            if (writableProps.Count > 1)
            {
                // The list is numbered from 1 with a right-aligned width of 3, matching the
                // integer prompt's limits below.
                ed.WriteMessage($"\n{obj!.ClassName} properties:\n");
                for (int i = 0; i < writableProps.Count; i++)
                {
                    var wp = writableProps[i];
                    var display = string.IsNullOrEmpty(wp.UserValue) ? "(empty)" : wp.UserValue;
                    ed.WriteMessage($"  {i + 1,3}. {wp.Displayed} = {display}\n");
                }

                // The limits 1..Count keep intRes.Value - 1 a valid index; for example, 4 listed
                // properties accept 1 to 4 and map 4 to index 3.
                var intOpts = new PromptIntegerOptions("\nEnter property number")
                {
                    LowerLimit = 1,
                    UpperLimit = writableProps.Count
                };
                var intRes = ed.GetInteger(intOpts);
                if (intRes.Status != PromptStatus.OK) return;

                SetPropertyValue(doc, obj!, writableProps[intRes.Value - 1], resolved);
            }
            else
            {
                // With exactly one candidate, the number prompt is skipped and the current value
                // is shown before value entry.
                var only = writableProps[0];
                var display = string.IsNullOrEmpty(only.UserValue) ? "(empty)" : only.UserValue;
                ed.WriteMessage($"\n{only.Displayed} = {display}\n");
                SetPropertyValue(doc, obj!, only, resolved);
            }
        }

        // -----------------------------------------------------------------
        // QEDITNUMBER / QEDITOPCNUMBER — Quick Edit workflow variants that
        // prompt for a starting number and let the user pick objects in
        // the drawing one at a time. Each command auto-increments the
        // number after every successful edit so the user doesn't have to
        // type a value for every object.
        // -----------------------------------------------------------------

        /// <summary>Quick-edit the Number for many objects in a row, auto-incrementing the value after each one.</summary>
        [CommandMethod("QEDITNUMBER", CommandFlags.UsePickSet)]
        [CommandMethod("QEDITNUM",    CommandFlags.UsePickSet)]
        public static void QuickEditNumber()
        {
            if (!CheckLicense()) return;
            // The stored property name doubles as the label shown in prompts and messages.
            QuickEditNumberProperty("QEDITNUMBER", "Number", "Number");
        }

        /// <summary>Quick-edit the ConnectorNumber for process (OPC) connector objects in a row, auto-incrementing.</summary>
        [CommandMethod("QEDITOPCNUMBER", CommandFlags.UsePickSet)]
        [CommandMethod("QEDITOPCNUM",    CommandFlags.UsePickSet)]
        public static void QuickEditOpcNumber()
        {
            if (!CheckLicense()) return;
            QuickEditNumberProperty("QEDITOPCNUMBER", "ConnectorNumber", "ConnectorNumber");
        }

        /// <summary>
        /// Runs a pick-and-write loop that ends only on an empty Enter, Esc, or an early return
        /// before it starts. The counter advances only when a write succeeds, so a failed or
        /// rejected pick re-prompts with the same number.
        /// </summary>
        private static void QuickEditNumberProperty(string commandName, string propertyName, string displayName)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            var ed = doc.Editor;

            if (ObjectPropertyResolver.GetActiveProjectContexts().Count == 0)
            {
                ed.WriteMessage($"\n{commandName}: No Plant 3D project is currently loaded.\n");
                return;
            }

            // Spaces are not allowed, so a space ends the input just as Enter does.
            var startOpts = new Autodesk.AutoCAD.EditorInput.PromptStringOptions($"\nEnter start {displayName}: ")
            {
                AllowSpaces = false,
            };
            var startRes = ed.GetString(startOpts);
            if (startRes.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

            // A start of "08" keeps a width of 2, so the numbers go 08, 09, 10; text such as "A1"
            // or "-3" is rejected.
            if (!NumberSequence.TryCreate(startRes.StringResult, out var numbers))
            {
                ed.WriteMessage($"\n{commandName}: Start value must contain digits only, for example 4 or 08.\n");
                return;
            }

            ed.WriteMessage($"\n{commandName}: Select objects to number. Press Enter or Esc to finish.\n");

            while (true)
            {
                // The number is read once per pass so that the prompt text and the written value
                // match.
                var currentNumber = numbers!.Current;
                var entOpts = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    $"\nSelect object for {displayName} {currentNumber}: ")
                {
                    AllowNone = true,
                };
                var entRes = ed.GetEntity(entOpts);

                // Enter / Esc with no selection ends the session.
                if (entRes.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None ||
                    entRes.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.Cancel)
                    return;

                // Any other non-OK status re-prompts with the same number instead of ending the
                // session.
                if (entRes.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) continue;
                // A pick that loads no Plant object prints a message and re-prompts.
                if (!TryLoadSingleObject(doc, entRes.ObjectId, commandName, out var obj)) continue;

                // Settings are resolved again on each pass because each pick can be a different
                // class or scope.
                var resolved = ResolveSettings(ConfigStore.LoadMergedForDocument(doc), obj!);
                // The property is matched by name without regard to case; a hard read-only match
                // is treated as missing.
                if (!TryGetWritableProperty(obj!, propertyName, resolved, out var prop))
                {
                    ed.WriteMessage($"\n{commandName}: {obj!.ClassName} does not have an editable {displayName} property.\n");
                    continue;
                }

                // The padded string is written as text, and the sound plays only after a
                // successful commit.
                if (WriteProperty(doc, obj!, prop.PropName, currentNumber, resolved, commandName, playFeedbackSound: true))
                {
                    numbers.Advance();
                }
            }
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private static List<ObjectId> GetSelectedObjectIds(Editor editor, string prompt)
        {
            var ids = new List<ObjectId>();

            // A non-empty pick-first set wins and no prompt is shown; its ids are returned as they
            // are.
            var impliedSel = editor.SelectImplied();
            if (impliedSel.Status == PromptStatus.OK && impliedSel.Value is not null)
            {
                ids.AddRange(impliedSel.Value.GetObjectIds());
                return ids;
            }

            // Duplicate picks are not allowed, so the same entity cannot appear twice in the
            // prompted set.
            var selOpts = new PromptSelectionOptions { MessageForAdding = prompt, AllowDuplicates = false };
            var selRes = editor.GetSelection(selOpts);
            // A cancelled or failed prompt leaves the list empty, which callers treat as "do
            // nothing".
            if (selRes.Status == PromptStatus.OK)
                ids.AddRange(selRes.Value.GetObjectIds());

            return ids;
        }

        private static bool TryLoadSingleObject(
            Document doc,
            ObjectId id,
            string commandName,
            out PlantObjectData? obj)
        {
            // obj is set to null up front so that the false path returns a defined value.
            obj = null;
            // The load runs inside an open transaction that is committed straight away; the
            // returned data is used after it has ended.
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var loaded = PlantObjectLoader.Load(new[] { id });
            tr.Commit();

            // Only the first loaded entry is used; any further entries are ignored.
            if (loaded.Count > 0)
            {
                obj = loaded[0];
                return true;
            }

            doc.Editor.WriteMessage($"\n{commandName}: No Plant 3D object with properties found.\n");
            return false;
        }

        /// <summary>
        /// Builds the class-membership chain for the object's class and scope and lets the config
        /// merge the settings along that chain.
        /// </summary>
        private static ResolvedClassSettings ResolveSettings(QuickEditConfig config, PlantObjectData obj)
        {
            var chain = ClassMembershipResolver.GetChain(obj.ClassName, obj.Scope);
            return config.Resolve(chain, obj.Scope);
        }

        /// <summary>Returns writable properties (not read-only) that are in the editor grid, with their display names.</summary>
        private static List<(string PropName, string Displayed, string UserValue, IReadOnlyList<string>? Values)>
            GetWritableProperties(PlantObjectData obj, ResolvedClassSettings resolved, bool quickOnly)
        {
            // Entries keep the enumeration order of obj.Properties, which becomes the numbering
            // shown by QEDITSET.
            var result = new List<(string, string, string, IReadOnlyList<string>?)>();
            // A null set means no column filter; otherwise only keys in QuickEditColumns are kept,
            // compared without regard to case.
            var editorColumns = quickOnly
                ? new HashSet<string>(resolved.QuickEditColumns, StringComparer.OrdinalIgnoreCase)
                : null;

            foreach (var kvp in obj.Properties)
            {
                var prop = kvp.Value;
                if (!IsWritableFromCommand(obj, prop)) continue;
                if (editorColumns is not null && !editorColumns.Contains(kvp.Key)) continue;

                // A missing or empty display name falls back to the raw property key.
                var display = resolved.DisplayNames.TryGetValue(kvp.Key, out var dn) && !string.IsNullOrEmpty(dn)
                    ? dn
                    : kvp.Key;

                // A null value becomes "", so later code can test it with IsNullOrEmpty.
                result.Add((kvp.Key, display, prop.Value ?? "", prop.ValueList));
            }

            return result;
        }

        private static bool TryGetWritableProperty(
            PlantObjectData obj,
            string propName,
            ResolvedClassSettings resolved,
            out (string PropName, string Displayed, string UserValue, IReadOnlyList<string>? Values) prop)
        {
            // Scans for the first key equal to propName, ignoring case.
            foreach (var kvp in obj.Properties)
            {
                if (!kvp.Key.Equals(propName, StringComparison.OrdinalIgnoreCase)) continue;
                // When the first match is hard read-only, the loop breaks and reports no property,
                // even if another key also matched.
                if (!IsWritableFromCommand(obj, kvp.Value)) break;

                var display = resolved.DisplayNames.TryGetValue(kvp.Key, out var dn) && !string.IsNullOrEmpty(dn)
                    ? dn
                    : kvp.Key;

                prop = (kvp.Key, display, kvp.Value.Value ?? "", kvp.Value.ValueList);
                return true;
            }

            // The tuple is defaulted so the out value is defined when no match is found.
            prop = default;
            return false;
        }

        private static bool IsWritableFromCommand(IQuickEditPropertyTarget target, PropertyState state)
        {
            // Only hard read-only states are excluded; other read-only kinds still count as
            // writable here.
            return !ColumnPolicy.IsHardReadOnlyForTarget(target, state);
        }

        private static void SetPropertyValue(
            Document doc, PlantObjectData obj,
            (string PropName, string Displayed, string UserValue, IReadOnlyList<string>? Values) prop,
            ResolvedClassSettings resolved)
        {
            var ed = doc.Editor;

            // If the property has a value list, show it and let the user pick or type a value
            if (prop.Values is not null && prop.Values.Count > 0)
            {
                // The list shown here uses the same 1-based numbering as the v1, v2… keywords
                // built below.
                ed.WriteMessage($"\nAvailable values for {prop.Displayed}:\n");
                for (int i = 0; i < prop.Values.Count; i++)
                    ed.WriteMessage($"  {i + 1,3}. {prop.Values[i]}\n");

                // Builds the keywords "free", then "v1" to "vN", one for each value-list entry in
                // order.
                var kwb = new KeywordPromptBuilder();
                kwb.Add("free", "Free text");
                for (int i = 0; i < prop.Values.Count; i++)
                    kwb.Add($"v{i + 1}", prop.Values[i]);

                // The keywords are the short tokens free, v1, v2 and so on. The bracket text
                // repeats them so the prompt lists what can be typed.
                var kwOpts = new PromptKeywordOptions($"\nEnter value for {prop.Displayed} [{BuildKeywordList(kwb).TrimStart('/')}]", kwb.ToKeywords())
                {
                    AllowArbitraryInput = true,
                    AllowNone = true,
                };
                var kwRes = ed.GetKeywords(kwOpts);
                // Any status other than OK, such as Esc, ends the edit without writing.
                if (kwRes.Status != PromptStatus.OK) return;

                // Holds either a matched keyword or, because arbitrary input is allowed, the raw
                // typed text.
                var kw = kwRes.StringResult;
                // Arbitrary input that matches no value-list option is used as typed
                string newValue = kw;
                // "free" opens a second prompt that allows spaces, which the keyword prompt cannot
                // take.
                if (kw.Equals("free", StringComparison.OrdinalIgnoreCase))
                {
                    var freeOpts = new PromptStringOptions($"\nEnter value for {prop.Displayed}: ") { AllowSpaces = true };
                    var freeRes = ed.GetString(freeOpts);
                    if (freeRes.Status != PromptStatus.OK) return;
                    newValue = freeRes.StringResult;
                }
                else if (kw.StartsWith("v", StringComparison.OrdinalIgnoreCase) && int.TryParse(kw.Substring(1), out int vi) && vi >= 1 && vi <= prop.Values.Count)
                {
                    // For example, "v3" with five values writes Values[2]. "v9" with five values
                    // fails the range check and is written as the literal text "v9".
                    newValue = prop.Values[vi - 1];
                }

                // The message prefix is fixed to QEDITSET, since this path is reached only from
                // that command; the success flag is not used.
                WriteProperty(doc, obj, prop.PropName, newValue, resolved, "QEDITSET");
            }
            else
            {
                // No value list — free text entry
                var promptOpts = new PromptStringOptions($"\nEnter value for {prop.Displayed}: ")
                {
                    AllowSpaces = true,
                    DefaultValue = prop.UserValue ?? "",
                };
                var valRes = ed.GetString(promptOpts);
                if (valRes.Status != PromptStatus.OK) return;

                // The typed string is written as entered, including an empty string.
                WriteProperty(doc, obj, prop.PropName, valRes.StringResult, resolved, "QEDITSET");
            }
        }

        private static bool WriteProperty(
            Document doc,
            PlantObjectData obj,
            string propName,
            string newValue,
            ResolvedClassSettings resolved,
            string commandName,
            bool playFeedbackSound = false)
        {
            var ed = doc.Editor;
            // Acquired status is read before the write. It selects the writer's mode and decides
            // whether the property is marked as overridden afterwards.
            var isAcquired = obj.IsAcquired(propName);

            // The writer takes parallel name and value collections; here each holds exactly one
            // entry.
            var names = new System.Collections.Specialized.StringCollection();
            var values = new System.Collections.Specialized.StringCollection();
            names.Add(propName);
            values.Add(newValue);

            try
            {
                using var tr = doc.Database.TransactionManager.StartTransaction();
                // If this throws, the transaction is disposed without a commit, the in-memory
                // object stays unchanged, and false is returned.
                DrawingLinkedPropertyWriter.SetProperties(obj, names, values, isAcquired);
                tr.Commit();

                // The in-memory copy is updated only after the commit, so it matches what was
                // stored.
                obj.SetProperty(propName, newValue);
                if (isAcquired) obj.MarkOverridden(propName);

                // The reported name uses the same display-name fallback as the property lists.
                var displayName = resolved.DisplayNames.TryGetValue(propName, out var dn) && !string.IsNullOrEmpty(dn)
                    ? dn
                    : propName;
                var overrideMark = isAcquired ? " (overridden)" : "";
                ed.WriteMessage($"\n{commandName}: {displayName} = {newValue}{overrideMark}\n");
                if (playFeedbackSound) PlayNumberFeedbackSound();
                return true;
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n{commandName}: Could not update \"{propName}\": {ex.Message}\n");
                return false;
            }
        }

        private static void PlayNumberFeedbackSound()
        {
            // Prefer the standard Windows "discovered something" cue when it
            // is present; fall back to the system beep if the media file is
            // not installed on this OS image.
            try
            {
                // Builds the sound file path under the Windows folder's Media subfolder.
                var windowsSound = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Media",
                    "Windows Feed Discovered.wav");

                if (System.IO.File.Exists(windowsSound))
                {
                    using var player = new System.Media.SoundPlayer(windowsSound);
                    player.Play();
                    return;
                }
            }
            catch
            {
                // Best-effort only: editing must not fail because audible
                // feedback is unavailable.
            }

            try
            {
                // Reached when the sound file is missing or when the first attempt threw.
                System.Media.SystemSounds.Beep.Play();
            }
            catch
            {
                // Best-effort only: editing must not fail because audible
                // feedback is unavailable.
            }
        }

        /// <summary>Build a slash-separated list of keywords for the prompt display.</summary>
        private static string BuildKeywordList(KeywordPromptBuilder kwb)
        {
            // For example, keys free, v1, v2 give "/free/v1/v2". The caller trims the leading
            // slash, and an empty builder gives "".
            var parts = new List<string>();
            foreach (var (key, _) in kwb.Keywords)
            {
                parts.Add(key);
            }
            return parts.Count > 0 ? "/" + string.Join("/", parts) : "";
        }

        /// <summary>
        /// A decimal counter kept as a digit string, so long starts such as "000123456789012"
        /// cannot overflow an int. Leading zeros from the start value set a minimum width.
        /// </summary>
        private sealed class NumberSequence
        {
            /// <summary>
            /// The width is the length of the raw input, so "008" gives 3 and "8" gives 1.
            /// </summary>
            private readonly int _minimumWidth;
            /// <summary>
            /// Kept without leading zeros, or as "0" when every digit was zero.
            /// </summary>
            private string _digits;

            private NumberSequence(string digits)
            {
                _digits = NormalizeDigits(digits);
                _minimumWidth = digits.Length;
            }

            public string Current
            {
                get
                {
                    // For "08", _digits is "8" and the width is 2, giving "08"; after growing to
                    // "100" from a width of 2, the value is returned unpadded.
                    if (_digits.Length >= _minimumWidth) return _digits;
                    return _digits.PadLeft(_minimumWidth, '0');
                }
            }

            public static bool TryCreate(string? text, out NumberSequence? sequence)
            {
                sequence = null;
                // Rejects null, empty and whitespace-only text before the digit test.
                if (string.IsNullOrWhiteSpace(text)) return false;
                // Only ASCII 0–9 pass, so signs, spaces and non-ASCII digits are rejected.
                if (text.Any(c => c < '0' || c > '9')) return false;

                sequence = new NumberSequence(text);
                return true;
            }

            /// <summary>
            /// Adds one by walking the digits from right to left with a carry and stops early once
            /// the carry is used up.
            /// </summary>
            public void Advance()
            {
                var chars = _digits.ToCharArray();
                int carry = 1;

                for (int i = chars.Length - 1; i >= 0 && carry > 0; i--)
                {
                    // For example, "129": 9+1=10 writes 0 with carry 1, 2+1=3 writes 3 with carry
                    // 0, and the result is "130".
                    int value = (chars[i] - '0') + carry;
                    chars[i] = (char)('0' + (value % 10));
                    carry = value / 10;
                }

                // A carry left over past the first digit prepends "1", so "99" becomes "100".
                // Otherwise the result is normalized, so "0" becomes "1".
                _digits = carry > 0 ? "1" + new string(chars) : NormalizeDigits(new string(chars));
            }

            private static string NormalizeDigits(string digits)
            {
                // "000" trims to an empty string, which maps to "0" so that Advance has a digit to
                // work on.
                var normalized = digits.TrimStart('0');
                return normalized.Length == 0 ? "0" : normalized;
            }
        }

        private class KeywordPromptBuilder
        {
            /// <summary>
            /// Keys and descriptions are kept in insertion order, and that order sets both the
            /// prompt text and the keyword list.
            /// </summary>
            public List<(string Key, string Description)> Keywords { get; } = new();

            public void Add(string key, string description) => Keywords.Add((key, description));

            /// <summary>
            /// Produces the space-separated global keyword string that PromptKeywordOptions takes
            /// beside the bracketed message.
            /// </summary>
            public string ToKeywords() => string.Join(" ", Keywords.Select(k => k.Key ?? ""));
        }

        /// <summary>
        /// Returns true when the palette was opened, either empty or loaded with objects; each
        /// early false path writes its own message except the no-document case.
        /// </summary>
        private static bool OpenQuickEditPalette()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return false;

            var ed = doc.Editor;
            var db = doc.Database;

            // Check if any Plant 3D project is loaded
            var projectContexts = ObjectPropertyResolver.GetActiveProjectContexts();
            // Without a project context nothing can be resolved, so no palette is created.
            if (projectContexts.Count == 0)
            {
                ed.WriteMessage("\nQEDIT: No Plant 3D project is currently loaded.");
                return false;
            }

            // Collect selected objects (if any)
            var selectedIds = new List<ObjectId>();
            // Only the pick-first set is used here; this path never prompts for a selection.
            var impliedSel = ed.SelectImplied();
            if (impliedSel.Status == PromptStatus.OK && impliedSel.Value is not null)
            {
                selectedIds.AddRange(impliedSel.Value.GetObjectIds());
            }
            else
            {
                // Open the palette without prompting for a selection. Objects can be
                // picked from the palette later, or included by re-running the command
                // with a selection already made.
                PaletteManager.GetOrCreate();
                // Returns true with no objects loaded, so QEDITPROPS still opens its dialog on an
                // empty palette.
                ed.WriteMessage("\nQEDIT: Quick Properties palette opened. Select objects to load properties.");
                return true;
            }

            // A pick-first result that reports OK but holds no ids opens nothing.
            if (selectedIds.Count == 0) return false;

            List<PlantObjectData> loadedObjects;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The load runs inside its own transaction, which is committed before the palette
                // receives the data.
                loadedObjects = PlantObjectLoader.Load(selectedIds);
                tr.Commit();
            }

            // A selection that contains no Plant objects leaves the palette untouched.
            if (loadedObjects.Count == 0)
            {
                ed.WriteMessage("\nQEDIT: No Plant 3D objects with properties found in the selection.");
                return false;
            }

            // The palette is created on demand and receives both the loaded objects and the
            // database they came from.
            PaletteManager.GetOrCreate().LoadObjects(loadedObjects, db);

            // The label comes from the first object only, so a mixed selection is reported by the
            // first object's scope.
            var scopeDesc = loadedObjects[0].Scope == ClassScope.PnID ? "P&ID" : "3D Piping";
            ed.WriteMessage($"\nQEDIT: Loaded {loadedObjects.Count} {scopeDesc} object(s) into the Quick Edit palette.");
            return true;
        }

        // -----------------------------------------------------------------
        // QEDITDIAG — one-shot translation report. Requires a loaded
        // Plant 3D project, takes a selection set, and emits a per-object
        // summary to the command line.
        // -----------------------------------------------------------------

        /// <summary>Diagnostic: report translation results for one or more selected objects.</summary>
        [CommandMethod("QEDITDIAG", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void QuickEditDiag()
        {
            if (!CheckLicense()) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            var ed = doc.Editor;
            var db = doc.Database;
            var projectContexts = ObjectPropertyResolver.GetActiveProjectContexts();

            if (projectContexts.Count == 0)
            {
                ed.WriteMessage("\nQEDITDIAG: No Plant 3D project loaded.");
                return;
            }

            // Take the current selection if there is one, otherwise prompt.
            var sel = ed.SelectImplied();
            // Filled from the pick-first set when present, otherwise from a prompt.
            ObjectId[] ids;
            if (sel.Status == PromptStatus.OK && sel.Value is not null)
            {
                ids = sel.Value.GetObjectIds();
            }
            else
            {
                var prompt = ed.GetSelection(new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect objects to diagnose: ",
                });
                if (prompt.Status != PromptStatus.OK) return;
                ids = prompt.Value.GetObjectIds();
            }
            // An empty selection ends the command without printing the summary.
            if (ids is null || ids.Length == 0) return;

            // One transaction spans every ResolveOne call and is committed after the report loop.
            using var tr = db.TransactionManager.StartTransaction();
            int resolvedCount = 0;
            foreach (var id in ids)
            {
                // Ids that do not resolve are skipped silently and are not counted.
                var resolved = ObjectPropertyResolver.ResolveOne(id, projectContexts);
                if (resolved is null) continue;
                resolvedCount++;
                int acquired = resolved.Properties.Values.Count(s => s.IsAcquired);
                // Acquired properties are left out of the read-only count, even when they carry a
                // read-only state.
                int readOnly = resolved.Properties.Values.Count(s => s.ReadOnly is not null && !s.IsAcquired);
                // The count equals the number of SDK read-only flags only for a line-group class
                // whose target row differs from its source row; otherwise it is 0.
                int sdkRowWritableCount = resolved.Properties.Values.Count(
                    s => s.ReadOnly?.Kind == ReadOnlyKind.SdkReadOnly
                         && ColumnPolicy.IsLineGroupClass(resolved.ClassName)
                         && resolved.RowId != resolved.SourceRowId);
                // Reports yes when CanWrite accepts at least one of the object's property names.
                bool linkedWeldCanWrite = resolved.Properties.Values.Any(
                    s => LinkedWeldObjectResolver.CanWrite(
                        resolved.Context.Dlm,
                        resolved.ObjectId,
                        resolved.SourceRowId,
                        resolved.RowId,
                        resolved.ClassName,
                        s.Name));
                // Reads "row 12" when source and target rows match, or "row 12->15" when the write
                // target differs from the source row.
                var targetLabel = resolved.RowId == resolved.SourceRowId
                    ? $"row {resolved.RowId}"
                    : $"row {resolved.SourceRowId}->{resolved.RowId}";
                // Scope and class name are padded to widths of 8 and 30 so the summary lines form
                // columns.
                ed.WriteMessage(
                    $"\n  {resolved.Context.Scope,-8} {resolved.ClassName,-30}  {resolved.Properties.Count} props  " +
                    $"({acquired} acquired, {readOnly} read-only, {sdkRowWritableCount} row-writable SDK flags, " +
                    $"linked WeldNumber write: {(linkedWeldCanWrite ? "yes" : "no")})  " +
                    $"{targetLabel}");
                // Groups every property with a read-only state by its kind, sorted by the kind's
                // name. Unlike the count above, acquired properties are included here.
                foreach (var group in resolved.Properties.Values
                             .Where(s => s.ReadOnly is not null)
                             .GroupBy(s => s.ReadOnly!.Kind)
                             .OrderBy(g => g.Key.ToString()))
                {
                    var names = string.Join(", ", group.Select(s => s.Name).Take(12));
                    // At most 12 names are printed per kind; for example, 15 names show the first
                    // 12 followed by ", ...".
                    if (group.Count() > 12) names += ", ...";
                    ed.WriteMessage($"\n      {group.Key}: {names}");
                }

                foreach (var related in resolved.RelatedObjects)
                {
                    // Related objects use the same read-only rule as the main count, leaving
                    // acquired properties out.
                    int relReadOnly = related.Properties.Values.Count(
                        s => s.ReadOnly is not null && !s.IsAcquired);
                    ed.WriteMessage(
                        $"\n      related {related.Header}: {related.ClassName} row {related.RowId}, " +
                        $"{related.Properties.Count} props ({relReadOnly} read-only)");
                }
            }
            tr.Commit();

            // The total counts only resolved objects, so it can be lower than the number of
            // selected ids.
            ed.WriteMessage($"\nQEDITDIAG: {resolvedCount} resolved object(s).\n");
        }
    }
}
