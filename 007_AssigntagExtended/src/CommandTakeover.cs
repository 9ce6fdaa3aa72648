/*
 * Replaces a document's native tag commands with a LISP command that runs ATX_ASSIGN, and can hand
 * a single picked object back to the native command. Apply undefines each native command and
 * defines a C: function in its place. It records the names per document, so Restore can clear
 * those functions and REDEFINE the names. ReapplyIfActive chooses between the two from the merged
 * config and the license check. A native run puts the document in a bypass set while queued LISP
 * restores and runs the native command; command events end the bypass, and the takeover is
 * re-evaluated on Idle. All LISP is queued with SendStringToExecute and runs only when the host
 * processes the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AssigntagExtended.Config;
using AssigntagExtended.Core;

namespace AssigntagExtended
{
    internal static class CommandTakeover
    {
        private const string PnIdTagCommand = "ASSIGNTAG";
        private const string PnIdCreationTagCommand = "PNIDASSIGNTAG";
        private const string PipingTagCommand = "PLANTTAG";

        /// <summary>
        /// Documents with a native run pending. While a document is in this set, Apply and
        /// ReapplyIfActive do nothing, and CreationTagPromptTakeover skips its command-start check;
        /// FinishBypass removes the entry.
        /// </summary>
        private static readonly HashSet<Document> NativeBypassDocuments = new HashSet<Document>();

        /// <summary>
        /// Names overridden per document; the weak table lets an entry go with its document, and
        /// Apply uses it so each name is undefined only once until Restore clears the set.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, HashSet<string>> OverriddenCommands =
            new ConditionalWeakTable<Document, HashSet<string>>();

        internal static bool IsNativeBypassActive(Document doc)
        {
            return NativeBypassDocuments.Contains(doc);
        }

        public static void Apply(Document doc)
        {
            // During a native run the native command must stay defined, so no override is queued.
            if (IsNativeBypassActive(doc))
                return;

            // Without a valid license any existing override is undone rather than left active.
            if (!TakeoverLicense.IsValid())
            {
                Restore(doc);
                return;
            }

            var nativeCommands = ResolveNativeCommands(doc).ToArray();
            if (nativeCommands.Length == 0)
                return;

            var overridden = OverriddenCommands.GetOrCreateValue(doc);
            foreach (var commandName in nativeCommands)
            {
                // HashSet.Add returns false for a name already recorded, so a repeated Apply
                // queues no second UNDEFINE or defun.
                if (overridden.Add(commandName))
                    OverrideCommand(doc, commandName);
            }
        }

        public static void Restore(Document doc)
        {
            if (!OverriddenCommands.TryGetValue(doc, out var overridden) || overridden.Count == 0)
                return;

            // Iterates a copy; RestoreCommand only queues strings, and clearing the set afterwards
            // lets the next Apply override every name again.
            foreach (var commandName in overridden.ToArray())
                RestoreCommand(doc, commandName);

            overridden.Clear();
        }

        public static void ReapplyIfActive(Document doc)
        {
            if (IsNativeBypassActive(doc))
                return;

            var usePnIdFallback = ConfigStore.LoadMergedForDocument(doc).TakeoverAssignTag;
            if (usePnIdFallback && TakeoverLicense.IsValid())
                Apply(doc);
            else
                Restore(doc);
        }

        internal static void FallBackToNative(Document doc)
        {
            // A piping project yields PLANTTAG; any other project, including one that cannot be
            // resolved, yields ASSIGNTAG.
            var commandName = PlantProjectPartResolver.ResolveForDocument(doc)?.IsPiping == true
                ? PipingTagCommand
                : PnIdTagCommand;

            try
            {
                var selection = doc.Editor.SelectImplied();
                var ids = selection.Value?.GetObjectIds();
                // Only the first selected object is passed on, even when several are selected.
                if (ids != null && ids.Length > 0 && RunNativeAssignTag(doc, ids[0], commandName))
                    return;
            }
            catch
            {
                // Fall through to a normal command string if the implied selection is unavailable.
            }

            // Without a usable pick, the overrides are removed so the native command can run. It
            // is then queued with the "_." prefix, which names the global built-in command, and a
            // trailing space acts as Enter.
            Restore(doc);

            try
            {
                doc.SendStringToExecute("_." + commandName + " ", true, false, false);
            }
            catch
            {
                // Ignore if AutoCAD rejects command queueing.
            }
        }

        internal static bool RunNativePnIdAssignTag(Document doc, ObjectId pickedId)
        {
            return RunNativeAssignTag(doc, pickedId, PnIdTagCommand);
        }

        internal static bool RunNativePipingAssignTag(Document doc, ObjectId pickedId)
        {
            return RunNativeAssignTag(doc, pickedId, PipingTagCommand);
        }

        private static bool RunNativeAssignTag(Document doc, ObjectId pickedId, string commandName)
        {
            // A null or erased id, or one from another database, cannot be found by handle in this
            // document's LISP, so false lets the caller take another path.
            if (pickedId.IsNull || pickedId.IsErased || pickedId.Database != doc.Database)
                return false;

            string handle;
            try
            {
                handle = pickedId.Handle.ToString();
            }
            catch
            {
                return false;
            }

            // Add fails when a bypass is already running for the document, so a second concurrent
            // native run is refused.
            if (!NativeBypassDocuments.Add(doc))
                return false;

            // Guards FinishBypass, because the ended, cancelled and failed handlers and the catch
            // path below can each call it.
            var finished = false;
            // Separates events of the native command itself from the REDEFINE queued ahead of it.
            var nativeStarted = false;

            void FinishBypass()
            {
                if (finished)
                    return;
                finished = true;

                try { doc.CommandWillStart -= OnNativeCommandWillStart; } catch { }
                try { doc.CommandEnded -= OnNativeCommandEnded; } catch { }
                try { doc.CommandCancelled -= OnNativeCommandEnded; } catch { }
                try { doc.CommandFailed -= OnNativeCommandFailed; } catch { }

                NativeBypassDocuments.Remove(doc);

                // Re-evaluate the takeover on Idle once the native command has finished.
                EventHandler restoreOnIdle = null;
                // The handler unhooks itself first so it runs once, on the next Idle after the
                // command has finished.
                restoreOnIdle = (_, __) =>
                {
                    Application.Idle -= restoreOnIdle!;
                    try
                    {
                        // Skip if the document was disposed while the native command was pending.
                        if (doc.IsDisposed)
                            return;

                        ReapplyIfActive(doc);
                    }
                    catch
                    {
                        // The editor may be busy or the document may be closing; never turn a finished
                        // native command into a new unhandled failure.
                    }
                };
                Application.Idle += restoreOnIdle;
            }

            void OnNativeCommandWillStart(object sender, CommandEventArgs e)
            {
                if (IsCommand(e.GlobalCommandName, commandName))
                    nativeStarted = true;
            }

            void OnNativeCommandEnded(object sender, CommandEventArgs e)
            {
                if (nativeStarted && IsCommand(e.GlobalCommandName, commandName))
                    FinishBypass();
            }

            void OnNativeCommandFailed(object sender, CommandEventArgs e)
            {
                // A REDEFINE that fails before the native command starts would otherwise leave the
                // bypass open, so it also ends the bypass.
                if ((nativeStarted && IsCommand(e.GlobalCommandName, commandName)) ||
                    (!nativeStarted && IsCommand(e.GlobalCommandName, "REDEFINE")))
                    FinishBypass();
            }

            try
            {
                // Handlers are attached before the LISP is queued, so no event from the queued
                // commands is missed.
                doc.CommandWillStart += OnNativeCommandWillStart;
                doc.CommandEnded += OnNativeCommandEnded;
                doc.CommandCancelled += OnNativeCommandEnded;
                doc.CommandFailed += OnNativeCommandFailed;

                // Remove any bookkeeping entry before redefining the command.
                if (OverriddenCommands.TryGetValue(doc, out var overridden))
                    overridden.Remove(commandName);

                // For ASSIGNTAG and handle 2A3, this clears C:ASSIGNTAG, redefines ASSIGNTAG, and
                // runs _.ASSIGNTAG on (handent "2A3"). The empty string ends selection, and
                // (princ) keeps the result from echoing.
                SendLisp(
                    doc,
                    "(progn " +
                    "(setq C:" + commandName + " nil) " +
                    "(command \"_.REDEFINE\" \"" + commandName + "\") " +
                    $"(command \"_.{commandName}\" (handent \"{handle}\") \"\") " +
                    "(princ)) ");
                // True only means the sequence was queued; the native command runs later.
                return true;
            }
            catch
            {
                // If subscribing or queueing throws, ending the bypass detaches the handlers and
                // frees the document.
                FinishBypass();
                return false;
            }
        }

        private static void OverrideCommand(Document doc, string commandName)
        {
            // A built-in command takes precedence over a C: function of the same name, so UNDEFINE
            // is queued before the defun.
            SendLisp(doc, "(command \"_.UNDEFINE\" \"" + commandName + "\") ");
            SendLisp(doc, "(defun C:" + commandName + " () (command \"_.ATX_ASSIGN\")(princ)) ");
        }

        private static void RestoreCommand(Document doc, string commandName)
        {
            // Reverses OverrideCommand: the C: symbol is cleared, then REDEFINE brings the
            // built-in command back.
            SendLisp(doc, "(setq C:" + commandName + " nil) ");
            SendLisp(doc, "(command \"_.REDEFINE\" \"" + commandName + "\") ");
        }

        private static void SendLisp(Document doc, string lisp)
        {
            try
            {
                // Activates the document, does not wrap up an inactive one, and does not echo the
                // string.
                doc.SendStringToExecute(lisp, true, false, false);
            }
            catch
            {
                // Runtime command overrides must never block the calling command.
            }
        }

        private static IEnumerable<string> ResolveNativeCommands(Document doc)
        {
            // Piping projects yield one name; every other project yields both PnId names.
            if (PlantProjectPartResolver.ResolveForDocument(doc)?.IsPiping == true)
                yield return PipingTagCommand;
            else
            {
                yield return PnIdTagCommand;
                yield return PnIdCreationTagCommand;
            }
        }

        private static bool IsCommand(string? actual, string expected)
        {
            // Leading underscores and dots are stripped and case is ignored, so "_.assigntag"
            // matches ASSIGNTAG; a null name never matches.
            return string.Equals(actual?.TrimStart('_', '.'), expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
