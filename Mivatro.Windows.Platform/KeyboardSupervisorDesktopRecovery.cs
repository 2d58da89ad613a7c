/*
 * Turns keyboard lifecycle events into recovery attempts that poll until the default input desktop
 * can be used again. OnLifecycleEvent publishes each event while not disposed. On lock, suspend,
 * disconnect or desktop-unavailable it cancels the running batch. On Resume or DesktopChange it
 * starts a batch, but only when none is active. Each batch runs ProbeUntilAvailableAsync on a task
 * chained after the previous worker, so probe loops run one after another. The gate lock guards
 * batch, generation, worker and disposed.
 */
using Mivatro.Application;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.Platform;

internal sealed class KeyboardSupervisorDesktopRecovery : IAsyncDisposable
{
    /// <summary>
    /// Wait after each failed probe, indexed by attempt minus one and clamped to the last entry:
    /// attempts 1 to 4 wait 250 ms, 500 ms, 1 s and 2 s, and every later attempt waits 5 s.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5)
    ];

    private readonly IInputDesktopProbe probe;
    private readonly TimeProvider timeProvider;
    private readonly Action<KeyboardPlatformLifecycleEventKind> publish;
    private readonly IKeyboardDiagnostics? diagnostics;
    private readonly object gate = new();
    /// <summary>
    /// Cancellation source of the active batch, or null when none runs; a loop stays current only
    /// while this field references its own source.
    /// </summary>
    private CancellationTokenSource? batch;
    /// <summary>
    /// Tail of the task chain; each new batch awaits it first, and DisposeAsync awaits it.
    /// </summary>
    private Task worker = Task.CompletedTask;
    private long generation;
    private bool disposed;

    public KeyboardSupervisorDesktopRecovery(
        IInputDesktopProbe probe,
        TimeProvider timeProvider,
        Action<KeyboardPlatformLifecycleEventKind> publish,
        IKeyboardDiagnostics? diagnostics)
    {
        this.probe = probe;
        this.timeProvider = timeProvider;
        this.publish = publish;
        this.diagnostics = diagnostics;
    }

    internal void OnLifecycleEvent(KeyboardPlatformLifecycleEventKind kind)
    {
        Task previous;
        CancellationTokenSource launchedBatch;
        long launchedGeneration;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            // These kinds end any recovery in progress before being published; CancelBatch nulls
            // batch, so a later Resume or DesktopChange can start a fresh one.
            if (kind is KeyboardPlatformLifecycleEventKind.SessionLock
                or KeyboardPlatformLifecycleEventKind.Suspend
                or KeyboardPlatformLifecycleEventKind.SessionDisconnect
                or KeyboardPlatformLifecycleEventKind.DesktopUnavailable)
            {
                CancelBatch();
            }

            // publish runs while gate is held, so subscribers see kinds in the same order as the
            // batch changes made here.
            publish(kind);
            // A Resume or DesktopChange arriving while a batch is probing is published but starts
            // nothing.
            if (kind is not (KeyboardPlatformLifecycleEventKind.Resume
                or KeyboardPlatformLifecycleEventKind.DesktopChange)
                || batch is not null)
            {
                return;
            }

            launchedBatch = new CancellationTokenSource();
            batch = launchedBatch;
            launchedGeneration = ++generation;
            previous = worker;
            diagnostics?.Information(
                "Keyboard input desktop recovery started. LifecycleGeneration: {LifecycleGeneration}; Kind: {Kind}",
                launchedGeneration,
                kind);
            // Awaiting previous keeps a cancelled loop that is still finishing from overlapping
            // the new one.
            worker = Task.Run(
                async () =>
                {
                    await previous.ConfigureAwait(false);
                    await ProbeUntilAvailableAsync(launchedBatch, launchedGeneration).ConfigureAwait(false);
                },
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Polls until the probe reports the desktop available or the batch is cancelled, superseded or
    /// disposed, and disposes its cancellation source on exit.
    /// </summary>
    private async Task ProbeUntilAvailableAsync(CancellationTokenSource launchedBatch, long launchedGeneration)
    {
        var attempt = 0;
        try
        {
            while (true)
            {
                var token = launchedBatch.Token;
                token.ThrowIfCancellationRequested();
                var available = false;
                Exception? probeException = null;
                // The probe runs outside the lock; a thrown exception counts as unavailable for
                // this attempt.
                try
                {
                    available = probe.IsDefaultInputDesktopAvailable();
                }
                catch (Exception exception)
                {
                    probeException = exception;
                }

                lock (gate)
                {
                    // Rechecked after the probe because the batch may have been cancelled or
                    // replaced while the lock was released.
                    if (disposed || batch != launchedBatch || launchedBatch.IsCancellationRequested)
                    {
                        return;
                    }

                    attempt++;
                    if (probeException is not null)
                    {
                        diagnostics?.Warning(
                            "Keyboard input desktop check failed. LifecycleGeneration: {LifecycleGeneration}; Count: {Count}; ExceptionType: {ExceptionType}",
                            launchedGeneration,
                            attempt,
                            probeException.GetType().FullName);
                    }

                    // Logs every success, the first five attempts, then every twelfth: attempts 1
                    // to 5, 12, 24, 36 and so on.
                    if (available || attempt <= RetryDelays.Length || attempt % 12 == 0)
                    {
                        diagnostics?.Information(
                            "Keyboard input desktop checked. LifecycleGeneration: {LifecycleGeneration}; Count: {Count}; Result: {Result}",
                            launchedGeneration,
                            attempt,
                            available);
                    }

                    if (available)
                    {
                        publish(KeyboardPlatformLifecycleEventKind.DesktopAvailable);
                        batch = null;
                        return;
                    }

                    // Goes straight to publish rather than OnLifecycleEvent, so it does not cancel
                    // its own batch.
                    if (attempt == 1)
                    {
                        publish(KeyboardPlatformLifecycleEventKind.DesktopUnavailable);
                    }
                }

                // Attempt 1 waits 250 ms, attempt 7 waits the clamped 5 s; cancelling the token
                // ends the wait with OperationCanceledException, caught below.
                await Task.Delay(
                        RetryDelays[Math.Min(attempt - 1, RetryDelays.Length - 1)],
                        timeProvider,
                        launchedBatch.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (launchedBatch.IsCancellationRequested)
        {
            // Superseded by a newer desktop batch or disposal.
        }
        finally
        {
            lock (gate)
            {
                // A newer batch is left untouched; once batch no longer refers to this source,
                // disposing it under gate cannot race CancelBatch.
                if (ReferenceEquals(batch, launchedBatch))
                {
                    batch = null;
                }

                launchedBatch.Dispose();
            }
        }
    }

    /// <summary>
    /// Callers must hold gate. Clearing batch before Cancel makes the running loop's check fail
    /// even between probe and delay.
    /// </summary>
    private void CancelBatch()
    {
        var current = batch;
        if (current is null)
        {
            return;
        }

        batch = null;
        current.Cancel();
        diagnostics?.Information(
            "Keyboard input desktop recovery cancelled. LifecycleGeneration: {LifecycleGeneration}",
            generation);
    }

    /// <summary>
    /// Waits for the whole worker chain outside the lock, so loops that need gate to finish can
    /// take it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task pending;
        lock (gate)
        {
            disposed = true;
            CancelBatch();
            pending = worker;
        }

        await pending.ConfigureAwait(false);
    }
}
