/*
 * Lets a long Plant data read on one thread pause after each 15 ms of work to wait for idle,
 * checking cancellation and the read's context at each pause. The reader calls CheckpointAsync
 * between steps. It returns a completed task until the slice is used up, unless forced, and
 * otherwise awaits the idle callback and starts a new slice. Only the thread that constructed the
 * scheduler may call it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DDataManager.Core;

internal sealed class CooperativeReadScheduler
{
    private const int SliceMilliseconds = 15;

    private readonly Func<Task> _waitForIdle;
    private readonly Action _validateContext;
    private readonly CancellationToken _cancellationToken;
    private readonly Func<long> _elapsedMilliseconds;
    private readonly int _threadId;
    private readonly Stopwatch _clock;
    /// <summary>
    /// Starts at zero, so the first slice is measured from construction.
    /// </summary>
    private long _sliceStart;

    public CooperativeReadScheduler(Func<Task> waitForIdle, Action validateContext, CancellationToken cancellationToken, Func<long> elapsedMilliseconds = null)
    {
        _waitForIdle = waitForIdle;
        _validateContext = validateContext;
        _cancellationToken = cancellationToken;
        _elapsedMilliseconds = elapsedMilliseconds;
        _threadId = Environment.CurrentManagedThreadId;
        _clock = Stopwatch.StartNew();
    }

    public Task CheckpointAsync() => CheckpointAsync(false);

    public Task CheckpointAsync(bool force)
    {
        VerifyThread();
        _cancellationToken.ThrowIfCancellationRequested();
        // A supplied elapsed-time function replaces the stopwatch; for example, at 10 ms into a
        // slice an unforced call returns a completed task without waiting.
        var now = _elapsedMilliseconds?.Invoke() ?? _clock.ElapsedMilliseconds;
        if (!force && now - _sliceStart < SliceMilliseconds)
            return Task.CompletedTask;
        return WaitAsync();
    }

    private async Task WaitAsync()
    {
        // The context is checked both before and after the wait because idle time can change it.
        // The thread check after the await requires the continuation to resume on the original
        // thread.
        _validateContext();
        await _waitForIdle();
        VerifyThread();
        _cancellationToken.ThrowIfCancellationRequested();
        _validateContext();
        _sliceStart = _elapsedMilliseconds?.Invoke() ?? _clock.ElapsedMilliseconds;
    }

    private void VerifyThread()
    {
        if (Environment.CurrentManagedThreadId != _threadId)
            throw new InvalidOperationException("Plant data reads must remain on the AutoCAD thread.");
    }
}
