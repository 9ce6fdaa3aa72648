/*
 * Page requests are queued here, and a command string is sent to the drawing so that a separate
 * command run later dequeues and executes each item. A test runs a LISP expression that signals
 * "start", calls TESTACPSCRIPT1 and then signals "complete". A TestWatch counts the entities
 * appended to the current space between those two signals and replies with that count, or with a
 * failure. A timeout, a LISP cancel, the drawing closing or a newer test also ends the watch.
 * Verifications run synchronously and reply at once, and Shutdown fails everything still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DScriptStudio.Core
{
    /// <summary>
    /// Queues Script Studio tests and visual verifications, runs them in the
    /// active drawing and reports their results back to the page.
    /// </summary>
    internal static class ScriptStudioOperations
    {
        /// <summary>
        /// The single test being monitored. A newer test replaces it, and Finish clears it when
        /// that watch ends.
        /// </summary>
        private static ScriptStudioOperations.TestWatch _watch;
        public const string TestCommandName = "P3DSCRIPTSTUDIO_TEST_INTERNAL";
        /// <summary>
        /// The same name is written literally into the launch expression in RunQueuedTest, so the
        /// two must stay in step.
        /// </summary>
        public const string TestSignalName = "GARMEVIA_STUDIO_TEST_SIGNAL";
        public const string VerifyCommandName = "P3DSCRIPTSTUDIO_VERIFY_INTERNAL";

        /// <summary>
        /// Each Queue* method adds an item and sends a command string, and each matching Run*
        /// method takes one item in FIFO order per command run.
        /// </summary>
        private static readonly ConcurrentQueue<PendingTest> Tests = new ConcurrentQueue<PendingTest>();
        private static readonly ConcurrentQueue<PendingVerify> Verifies = new ConcurrentQueue<PendingVerify>();

        public static void QueueTest(PendingTest test)
        {
            Tests.Enqueue(test);
            // The test command is sent after PLANTREGISTERCUSTOMSCRIPTS in the same string, and
            // each trailing space ends a command name as Enter would.
            test.Document.SendStringToExecute(
                "_.PLANTREGISTERCUSTOMSCRIPTS " + TestCommandName + " ", true, false, false);
        }

        public static void RunQueuedTest()
        {
            PendingTest test;
            // The queue is empty if the command is typed by hand or if CancelQueued has already
            // drained it.
            if (!Tests.TryDequeue(out test))
            {
                Write("No queued Script Studio test.");
                return;
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            // The test is already dequeued, so when another drawing is active it is answered as
            // cancelled and will not run later.
            if (doc == null || doc != test.Document)
            {
                test.Reply(Fail(StudioReply.TestResult, test.Script,
                    "Test cancelled: the active drawing changed."));
                return;
            }

            // An empty string means success; any error is only written to the command line, and
            // the test still goes ahead.
            string loadError = PlantContentAdapter.EnsureLoaded();
            if (loadError.Length > 0)
                Write(loadError);

            // An older watch is stopped first, so it reports "result unknown" rather than counting
            // entities from this new test.
            _watch?.Stop("superseded by a new test");
            var watch = new TestWatch(test, doc);
            _watch = watch;

            // The call is left unclosed so that each use appends a phase and a closing
            // parenthesis, giving (GARMEVIA_STUDIO_TEST_SIGNAL "token" "start").
            string notify =
                "(GARMEVIA_STUDIO_TEST_SIGNAL " +
                "\"" + watch.Token + "\"";
            // Script and parameters go through LispString so their quotes and backslashes stay
            // inside the LISP string literals; the final (princ) suppresses the return value and
            // the newline submits the expression.
            string launch =
                "(progn " +
                notify + " \"start\") " +
                "(TESTACPSCRIPT1 \"" + LispString(test.Script) + "\" \"" + LispString(test.ParamDefinition) + "\") " +
                notify + " \"complete\") (princ))\n";
            try
            {
                doc.SendStringToExecute(launch, true, false, true);
            }
            catch (Exception ex)
            {
                // If queuing throws, the watch finishes at once with a failure reply instead of
                // waiting two minutes for its timeout.
                watch.Stop("could not queue the test: " + ex.Message);
            }
        }

        /// <summary>
        /// Only signals carrying the current watch's token, while its drawing is active, are passed
        /// on, so a stale launch cannot complete a newer test.
        /// </summary>
        internal static void TestSignal(string token, string phase)
        {
            var watch = _watch;
            if (watch != null && watch.Token == token &&
                watch.Document == Application.DocumentManager.MdiActiveDocument)
                watch.Signal(phase);
        }

        /// <summary>
        /// Every item still queued gets a failure reply; a test that has already been dequeued and
        /// is being watched is not affected here.
        /// </summary>
        public static void CancelQueued(string reason)
        {
            PendingTest test;
            while (Tests.TryDequeue(out test))
                test.Reply(Fail(StudioReply.TestResult, test.Script, reason));

            PendingVerify verify;
            while (Verifies.TryDequeue(out verify))
                verify.Reply(Fail(StudioReply.VerifyResult, verify.Script, reason));
        }

        public static void QueueVerify(PendingVerify verify)
        {
            Verifies.Enqueue(verify);
            verify.Document.SendStringToExecute(VerifyCommandName + " ", true, false, false);
        }

        /// <summary>
        /// Any exception becomes a failed verify reply, so the page always gets an answer for a
        /// dequeued item.
        /// </summary>
        public static void RunQueuedVerify()
        {
            PendingVerify verify;
            if (!Verifies.TryDequeue(out verify))
            {
                Write("No queued Script Studio verification.");
                return;
            }

            StudioReply reply;
            try
            {
                VerifyOutcome result = PlantSymbolVerifier.Verify(
                    verify.Script, verify.ParamDefinition, verify.Preview);
                reply = new StudioReply
                {
                    Type = StudioReply.VerifyResult,
                    Ok = result.Ok,
                    Script = verify.Script,
                    Message = result.Message,
                    BboxMin = result.BboxMin,
                    BboxMax = result.BboxMax,
                    Volume = result.Volume,
                    Match = result.Match
                };
            }
            catch (Exception ex)
            {
                reply = Fail(StudioReply.VerifyResult, verify.Script,
                    "Verification failed: " + ex.Message);
            }

            Write("Script Studio verify " + verify.Script + ": " + reply.Message);
            verify.Reply(reply);
        }

        public static void Shutdown()
        {
            // The watched test is stopped before the queues are drained, so each pending reply
            // carries the unloading reason.
            _watch?.Stop("GarmeVia is unloading");
            CancelQueued("GarmeVia is unloading.");
        }

        internal static StudioReply Fail(string type, string script, string message)
            => new StudioReply { Type = type, Ok = false, Script = script, Message = message };

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so a\b"c becomes a\\b\"c; null
        /// becomes an empty string.
        /// </summary>
        private static string LispString(string value)
            => (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        private static void Write(string message)
        {
            // Nothing is written when no drawing is active.
            Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\n" + message + "\n");
        }

        /// <summary>
        /// Events are subscribed in the constructor and unsubscribed in Finish, and _done makes
        /// Finish run at most once per watch.
        /// </summary>
        private sealed class TestWatch
        {
            private readonly PendingTest _test;
            private readonly Document _doc;
            private readonly Autodesk.AutoCAD.DatabaseServices.Database _db;
            private readonly DispatcherTimer _timeout;
            /// <summary>
            /// Entities appended before the "start" signal are not counted.
            /// </summary>
            private bool _started;
            private int _appendedEntities;
            private bool _done;

            /// <summary>
            /// The token is 32 hex digits (format "N") and identifies this watch in the LISP
            /// signals.
            /// </summary>
            public string Token { get; } = Guid.NewGuid().ToString("N");
            public Document Document => _doc;

            public TestWatch(PendingTest test, Document doc)
            {
                _test = test;
                _doc = doc;
                _db = doc.Database;
                _timeout = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(2)
                };
                _timeout.Tick += OnTimeout;
                _db.ObjectAppended += OnObjectAppended;
                _doc.LispCancelled += OnLispCancelled;
                Application.DocumentManager.DocumentToBeDestroyed += OnDocumentClosing;
                _timeout.Start();
            }

            private void OnTimeout(object sender, EventArgs e)
            {
                Stop("monitoring timed out after two minutes; the Plant operation " +
                     "may still be running. Check the command line and drawing");
            }

            private void OnDocumentClosing(object sender, DocumentCollectionEventArgs e)
            {
                if (e.Document == _doc)
                    Stop("the test drawing is closing");
            }

            private void OnObjectAppended(
                object sender,
                Autodesk.AutoCAD.DatabaseServices.ObjectEventArgs e)
            {
                // The count covers only the span between the start signal and completion.
                if (_done || !_started) return;
                try
                {
                    // The owner is compared with the current space at each event, so objects that
                    // are not entities, or that live elsewhere, are ignored; any exception is
                    // swallowed so that counting cannot disturb the append.
                    if (e.DBObject is Autodesk.AutoCAD.DatabaseServices.Entity entity &&
                        entity.OwnerId == _db.CurrentSpaceId)
                    {
                        _appendedEntities++;
                    }
                }
                catch { }
            }

            public void Signal(string phase)
            {
                if (_done) return;
                if (phase == "start")
                {
                    _started = true;
                    return;
                }
                // Phases other than "start" and "complete" are ignored, and so is "complete"
                // before "start".
                if (phase != "complete" || !_started) return;

                // Success needs at least one counted entity: for example, 3 appended gives Ok with
                // "3 object(s) added", while 0 gives a failure.
                StudioReply result = _appendedEntities > 0
                    ? new StudioReply
                    {
                        Type = StudioReply.TestResult,
                        Ok = true,
                        Script = _test.Script,
                        Path = _test.DeployedPath,
                        Message = string.Format(
                            "TESTACPSCRIPT1 finished: {0} object(s) added to {1}. " +
                            "Check the result in the drawing.",
                            _appendedEntities, _doc.Name)
                    }
                    : Fail(StudioReply.TestResult, _test.Script,
                        "TESTACPSCRIPT1 finished but added nothing to the drawing. See the " +
                        "AutoCAD command line for Plant's error (e.g. \"Can't find symbol " +
                        "for specified part\", a Python error, or a script that needs an " +
                        "AutoCAD restart before 2026).");
                Finish(result);
            }

            private void OnLispCancelled(object sender, EventArgs e)
            {
                // A cancellation before the start signal is ignored.
                if (_done || !_started) return;
                Stop("LISP activity was cancelled or failed before the test completion " +
                     "signal. See the Plant command line");
            }

            public void Stop(string reason)
            {
                if (_done) return;
                Finish(Fail(StudioReply.TestResult, _test.Script,
                    "Test result unknown: " + reason + "."));
            }

            /// <summary>
            /// _done is set first so that events raised during teardown do nothing. Each
            /// unsubscribe is wrapped in its own try so that one failure still lets the others run.
            /// The static slot is cleared only if it still points here, so a newer watch is not
            /// dropped.
            /// </summary>
            private void Finish(StudioReply reply)
            {
                _done = true;
                _timeout.Stop();
                _timeout.Tick -= OnTimeout;
                try { _db.ObjectAppended -= OnObjectAppended; } catch { }
                try { _doc.LispCancelled -= OnLispCancelled; } catch { }
                try { Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentClosing; } catch { }
                if (ReferenceEquals(ScriptStudioOperations._watch, this))
                    ScriptStudioOperations._watch = null;
                try { _test.Reply(reply); } catch { }
            }
        }
    }
}
