/*
 * Throttles cooperative yields during a long read that must stay on one thread. Each checkpoint
 * first checks the thread and cancellation. Once at least 15 ms have passed since the last
 * completed wait, or when forced, it validates the context and awaits the injected idle proof. It
 * then rechecks the thread, cancellation and context before starting a new slice. Time comes from
 * the optional injected millisecond source, or otherwise from an internal stopwatch.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DDataValidator.Core
{
    /// <summary>
    /// Inserts short command-free periods in the middle of long, otherwise
    /// uninterrupted paths. The injected work is the live-context check and the
    /// caller's idle proof; no file I/O, Plant read or generated object belongs
    /// here.
    /// </summary>
    internal sealed class ValidatorCooperativeReadScheduler
    {
        /// <summary>
        /// Slice length in milliseconds; because the slice start is 0 at construction, unforced
        /// checkpoints in the first 15 ms return at once.
        /// </summary>
        private const int SliceMilliseconds = 15;

        private readonly Func<Task> _waitForIdle;
        private readonly Action _validateContext;
        private readonly CancellationToken _cancellationToken;
        private readonly Func<long> _elapsedMilliseconds;
        /// <summary>
        /// Captured at construction, so every checkpoint and each resumption after an idle wait
        /// must run on the constructing thread.
        /// </summary>
        private readonly int _threadId;
        private readonly Stopwatch _clock;
        /// <summary>
        /// Clock reading when the last idle wait finished, in the same units as whichever clock is
        /// used.
        /// </summary>
        private long _sliceStart;

        public ValidatorCooperativeReadScheduler(
            Func<Task> waitForIdle,
            Action validateContext,
            CancellationToken cancellationToken,
            Func<long> elapsedMilliseconds = null)
        {
            _waitForIdle = waitForIdle;
            _validateContext = validateContext;
            _cancellationToken = cancellationToken;
            _elapsedMilliseconds = elapsedMilliseconds;
            _threadId = Environment.CurrentManagedThreadId;
            _clock = Stopwatch.StartNew();
        }

        public Task CheckpointAsync() => CheckpointAsync(force: false);

        public Task CheckpointAsync(bool force)
        {
            VerifyThread();
            _cancellationToken.ThrowIfCancellationRequested();
            var elapsed = _elapsedMilliseconds?.Invoke()
                ?? _clock.ElapsedMilliseconds;
            // Example: with the slice started at 100 and the clock at 112, 12 < 15 so no wait
            // happens; at 116 the wait runs.
            if (!force && elapsed - _sliceStart < SliceMilliseconds)
                return Task.CompletedTask;
            return WaitAsync();
        }

        private async Task WaitAsync()
        {
            // Validating before the await lets a changed context fail without waiting for idle.
            _validateContext();
            await _waitForIdle();
            // The await may have let the context change or resume elsewhere, so all three checks
            // repeat.
            VerifyThread();
            _cancellationToken.ThrowIfCancellationRequested();
            _validateContext();
            // The slice restarts only after every check passes; if one throws, the old start
            // remains and the next checkpoint waits again.
            _sliceStart = _elapsedMilliseconds?.Invoke()
                ?? _clock.ElapsedMilliseconds;
        }

        private void VerifyThread()
        {
            if (Environment.CurrentManagedThreadId != _threadId)
            {
                throw new InvalidOperationException(
                    "Plant data reads must remain on the AutoCAD thread.");
            }
        }
    }
}
