/*
 * Collects diagnostic text in a bounded in-memory queue and prints it to the active drawing's
 * command line. Write stamps each message with the local time and area and enqueues it under Gate,
 * counting anything beyond 500 as dropped; Flush takes the queue and the drop count under the same
 * lock, then writes outside it. SetEnabled(true) gathers command-method global names from three
 * types, hooks command events on every open and future document, and subscribes to Idle and
 * assembly loads; SetEnabled(false) clears the queue and undoes each subscription. A command start
 * pushes a stopwatch per document and name, and each end, cancel or failure pops one to report
 * elapsed milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace GarmeVia
{
    /// <summary>
    /// Optional in-product diagnostics. Disabled by default. Queues a bounded number of
    /// messages and, when a drawing is open, writes them and command-timing events to
    /// the command line.
    /// </summary>
    internal static class ToolkitDiagnostics
    {
        /// <summary>
        /// Guards Pending, _dropped and the disable step; because Write re-checks _enabled inside
        /// this lock, nothing can be enqueued after a disable has cleared the queue.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly Queue<string> Pending = new();
        /// <summary>
        /// Per document, per command name, a stack of running timers, so repeated starts of one
        /// name are matched to their ends last-in first-out.
        /// </summary>
        private static readonly Dictionary<Document, Dictionary<string, Stack<Stopwatch>>> Documents = new();
        /// <summary>
        /// Global command names that get timed, compared case-insensitively; events for any other
        /// name are ignored. Filled on enabling and never cleared.
        /// </summary>
        private static readonly HashSet<string> Commands = new(StringComparer.OrdinalIgnoreCase);
        private static volatile bool _enabled;
        /// <summary>
        /// Messages rejected since the last flush because the queue already held 500 entries; read
        /// and reset only under Gate.
        /// </summary>
        private static int _dropped;

        public static bool Enabled => _enabled;

        public static void SetEnabled(bool enabled)
        {
            // A call with the current state returns early, so handlers are never subscribed twice.
            if (enabled == _enabled)
            {
                return;
            }
            if (enabled)
            {
                // Timing is limited to commands declared by these three types through their
                // command-method attributes.
                foreach (Type type in new[] { typeof(Commands), typeof(ToolkitCommands), typeof(UpdateCheck) })
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                    {
                        foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                        {
                            Commands.Add(attribute.GlobalName);
                        }
                    }
                }
                _enabled = true;
                Application.DocumentManager.DocumentCreated += OnDocumentCreated;
                Application.DocumentManager.DocumentToBeDestroyed += OnDocumentDestroyed;
                // Documents already open at this point would otherwise never get command handlers,
                // since DocumentCreated only reports later ones.
                foreach (Document document in Application.DocumentManager)
                {
                    Attach(document);
                }
                Application.Idle += OnIdle;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                return;
            }
            // A Write that passed its unlocked check but is waiting on Gate sees _enabled false
            // once it gets the lock and drops its message.
            lock (Gate)
            {
                _enabled = false;
                Pending.Clear();
                _dropped = 0;
            }
            Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
            Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentDestroyed;
            // Keys are copied because Detach removes entries from Documents while the loop runs.
            foreach (Document document in Documents.Keys.ToArray())
            {
                Detach(document);
            }
            Application.Idle -= OnIdle;
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
        }

        public static void Write(string area, string message)
        {
            if (!_enabled)
            {
                return;
            }
            string stamped = $"[GarmeVia {DateTime.Now:HH:mm:ss.fff}] [{area}] {message}";
            lock (Gate)
            {
                // Catches a disable that happened between the unlocked check and acquiring the
                // lock.
                if (!_enabled)
                {
                    return;
                }
                // At 500 queued lines new messages are counted instead of stored, so everything
                // from the 501st until the next flush appears only as a total.
                if (Pending.Count >= 500)
                {
                    _dropped++;
                    return;
                }
                Pending.Enqueue(stamped);
            }
        }

        private static void OnIdle(object? sender, EventArgs e)
        {
            // Runs on every idle tick; with no active document the queue keeps its messages, still
            // capped at 500, until a drawing becomes active.
            Flush(Application.DocumentManager.MdiActiveDocument);
        }

        private static void Flush(Document? document)
        {
            if (document == null)
            {
                return;
            }
            try
            {
                string[] lines;
                int dropped;
                // Snapshot and reset under the lock, then write afterwards, so editor output never
                // runs while Gate is held.
                lock (Gate)
                {
                    lines = Pending.ToArray();
                    Pending.Clear();
                    dropped = _dropped;
                    _dropped = 0;
                }
                if (lines.Length > 0)
                {
                    // All lines go out in one call, framed by newlines so they begin on a fresh
                    // command-line row.
                    document.Editor.WriteMessage("\n" + string.Join("\n", lines) + "\n");
                }
                if (dropped > 0)
                {
                    document.Editor.WriteMessage($"\n[GarmeVia] {dropped} debug messages omitted (queue full).\n");
                }
            }
            catch
            {
            }
        }

        private static void OnDocumentCreated(object? sender, DocumentCollectionEventArgs e)
        {
            Attach(e.Document);
        }

        private static void OnDocumentDestroyed(object? sender, DocumentCollectionEventArgs e)
        {
            Detach(e.Document);
        }

        private static void Attach(Document document)
        {
            // Prevents double subscription when a document is both enumerated on enable and
            // reported by DocumentCreated.
            if (Documents.ContainsKey(document))
            {
                return;
            }
            Documents.Add(document, new Dictionary<string, Stack<Stopwatch>>(StringComparer.OrdinalIgnoreCase));
            document.CommandWillStart += OnCommandStart;
            document.CommandEnded += OnCommandEnd;
            document.CommandCancelled += OnCommandCancelled;
            document.CommandFailed += OnCommandFailed;
        }

        private static void Detach(Document document)
        {
            // Documents that were never attached return here, so handlers are removed at most
            // once.
            if (!Documents.Remove(document))
            {
                return;
            }
            document.CommandWillStart -= OnCommandStart;
            document.CommandEnded -= OnCommandEnd;
            document.CommandCancelled -= OnCommandCancelled;
            document.CommandFailed -= OnCommandFailed;
        }

        private static void OnCommandStart(object? sender, CommandEventArgs e)
        {
            if (sender is not Document document || !Commands.Contains(e.GlobalCommandName) || !Documents.TryGetValue(document, out Dictionary<string, Stack<Stopwatch>>? pending))
            {
                return;
            }
            if (!pending.TryGetValue(e.GlobalCommandName, out Stack<Stopwatch>? starts))
            {
                // The stack is created on the first start of a name and removed by Finish once
                // empty, so the dictionary holds only commands still running.
                pending.Add(e.GlobalCommandName, starts = new Stack<Stopwatch>());
            }
            starts.Push(Stopwatch.StartNew());
            Write("Command", e.GlobalCommandName + ": started");
            // Flushes straight into the document that raised the event instead of waiting for the
            // next idle tick.
            Flush(document);
        }

        private static void OnCommandEnd(object? sender, CommandEventArgs e)
        {
            Finish(sender, e, "ended");
        }

        private static void OnCommandCancelled(object? sender, CommandEventArgs e)
        {
            Finish(sender, e, "cancelled");
        }

        private static void OnCommandFailed(object? sender, CommandEventArgs e)
        {
            Finish(sender, e, "failed");
        }

        private static void Finish(object? sender, CommandEventArgs e, string outcome)
        {
            // An end with no recorded start, such as a command begun before enabling or one not in
            // Commands, is ignored.
            if (sender is not Document document || !Documents.TryGetValue(document, out Dictionary<string, Stack<Stopwatch>>? pending) || !pending.TryGetValue(e.GlobalCommandName, out Stack<Stopwatch>? starts) || starts.Count == 0)
            {
                return;
            }
            // Pops the newest start; a timer at 1234.6 ms is printed as "(1235 ms)" by the F0
            // format.
            Stopwatch timer = starts.Pop();
            if (starts.Count == 0)
            {
                pending.Remove(e.GlobalCommandName);
            }
            Write("Command", $"{e.GlobalCommandName}: {outcome} ({timer.Elapsed.TotalMilliseconds:F0} ms)");
            Flush(document);
        }

        private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs e)
        {
            // An assembly with no simple name becomes an empty string and matches none of the
            // filters below.
            string name = e.LoadedAssembly.GetName().Name ?? "";
            // Only the Plant 3D, GarmeVia and named helper assemblies are reported, which keeps the
            // bounded queue from filling with framework loads.
            bool relevant = name.StartsWith("Plant3D", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("GarmeVia", StringComparison.OrdinalIgnoreCase)
                || name is "AssigntagExtended" or "PIDConnectorHelper" or "WeldManager";
            if (relevant)
            {
                Write("Assembly", $"Loaded {name} {e.LoadedAssembly.GetName().Version}");
            }
        }
    }
}
