/*
 * Wraps a desktop application's generic host so that starting, stopping and disposing it write
 * local diagnostic stage events and do not throw to the caller. StartAsync reports failure by
 * returning false. StopAsync runs the orchestrated shutdown participants, stops the host and then
 * disposes it, handing the same deadline context to all three phases. Disposal is started once
 * through a lock-guarded cached task that StopAsync and Dispose share, so either call order reuses
 * that single disposal. Terminal shutdown events are recorded once via an interlocked flag.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Desktop;

internal sealed class DesktopHostLifetime : IDisposable
{
    private readonly IHost _host;
    private readonly HostShutdownOptions _options;
    private readonly HostShutdownOrchestrator _orchestrator;
    private readonly ILogger<DesktopHostLifetime> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly object _disposeGate = new();
    /// <summary>
    /// Guarded by _disposeGate; once assigned it is never replaced, so every later caller receives
    /// the same disposal task.
    /// </summary>
    private Task? _disposeTask;
    private readonly string? _diagnosticDirectory;
    /// <summary>
    /// Stays 0 until the first terminal Shutdown event is recorded, then Interlocked.Exchange sets
    /// it to 1.
    /// </summary>
    private int _localTerminalRecorded;

    internal DesktopHostLifetime(
        IHost host,
        HostShutdownOrchestrator orchestrator,
        HostShutdownOptions options,
        TimeProvider timeProvider,
        ILogger<DesktopHostLifetime> logger)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Resolved once here and null when FileLocalDiagnostics is not registered; bootstrap
        // writes pass it along as is.
        _diagnosticDirectory = host.Services.GetService<FileLocalDiagnostics>()?.DirectoryPath;
    }

    private void WriteBootstrap(string name, Exception? exception = null)
    {
        BootstrapLogger.TryWrite(name, exception, _diagnosticDirectory);
    }

    internal async Task<bool> StartAsync(CancellationToken cancellationToken)
    {
        RecordLocal(DiagnosticStage.Startup, DiagnosticKind.StageStarted);
        try
        {
            await _host.StartAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Application host started.");
            RecordLocal(DiagnosticStage.Startup, DiagnosticKind.StageCompleted);
            return true;
        }
        catch (Exception exception)
        {
            RecordLocal(
                DiagnosticStage.Startup,
                DiagnosticKind.StageFailed,
                DiagnosticReasons.FromException(exception));
            // A failed start also records a failed Shutdown stage; if that kind is terminal, it
            // sets the once-only flag and StopAsync's later terminal record is skipped.
            RecordLocal(
                DiagnosticStage.Shutdown,
                DiagnosticKind.StageFailed,
                DiagnosticReasons.FromException(exception));
            _logger.LogCritical(
                exception,
                "Application host failed to start. ExceptionType: {ExceptionType}",
                exception.GetType().FullName);
            WriteBootstrap("host_start_failed", exception);
            return false;
        }
    }

    /// <summary>
    /// Runs the shutdown participants, reports their outcome, then stops and disposes the host, all
    /// within the one shutdown deadline.
    /// </summary>
    internal async Task<HostStopResult> StopAsync(Action<HostShutdownReport>? prepared = null)
    {
        RecordLocal(DiagnosticStage.Shutdown, DiagnosticKind.StageStarted);
        using var deadline = new HostShutdownDeadline(_timeProvider, _options.Timeout, CancellationToken.None);
        var report = await _orchestrator.BeginShutdown(deadline.Context).Completion;
        // The callback sees the participants' report before the host itself is stopped.
        prepared?.Invoke(report);
        HostStopResult? result = null;
        try
        {
            await _host.StopAsync(deadline.Context.CancellationToken);
        }
        catch (Exception exception)
        {
            // A stop exception counts as TimedOut only when the deadline requested the
            // cancellation; any other exception yields Failed.
            result = deadline.DeadlineCancellationRequested ? HostStopResult.TimedOut : HostStopResult.Failed;
            _logger.LogError(exception, "Application host stop failed. ExceptionType: {ExceptionType}", exception.GetType().FullName);
            WriteBootstrap("host_stop_failed", exception);
        }

        // Precedence is dispose outcome, then stop outcome, then Stopped. For example, a failed
        // stop (Failed) followed by a disposal that completes (null) gives Failed, while a clean
        // stop followed by a disposal past the deadline gives TimedOut.
        result = await DisposeHostWithinDeadlineAsync(deadline.Context) ?? result ?? HostStopResult.Stopped;
        RecordLocal(
            DiagnosticStage.Shutdown,
            result == HostStopResult.Stopped ? DiagnosticKind.StageCompleted : DiagnosticKind.StageFailed);
        return result.Value;
    }

    private void RecordLocal(
        DiagnosticStage stage,
        DiagnosticKind kind,
        DiagnosticReason reason = DiagnosticReason.None)
    {
        try
        {
            // Only terminal kinds in the Shutdown stage are deduplicated; Startup events and
            // non-terminal kinds always pass through.
            if (stage == DiagnosticStage.Shutdown && DiagnosticPathCatalog.IsTerminal(kind)
                && Interlocked.Exchange(ref _localTerminalRecorded, 1) != 0)
            {
                return;
            }
            // Resolved on each call, so nothing is recorded when the service is not registered.
            FileLocalDiagnostics? local = _host.Services.GetService<FileLocalDiagnostics>();
            if (local is not null)
            {
                local.Record(new LocalDiagnosticEvent(
                    DiagnosticFeature.Shutdown,
                    stage,
                    kind,
                    new DiagnosticContext(local.SessionId),
                    reason));
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task<HostStopResult?> DisposeHostWithinDeadlineAsync(HostShutdownContext context)
    {
        Task dispose = EnsureHostDisposeStarted();
        try
        {
            // WaitAsync only stops waiting when the token fires; the disposal itself keeps
            // running.
            await dispose.WaitAsync(context.CancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException) when (context.DeadlineReached)
        {
            // The unfinished disposal is left running, and its eventual exception is consumed so
            // it does not go unobserved.
            _ = ObserveLateHostDisposeAsync(dispose);
            _logger.LogWarning("Application host disposal exceeded the shutdown deadline.");
            WriteBootstrap("host_dispose_timed_out");
            return HostStopResult.TimedOut;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Application host disposal failed. ExceptionType: {ExceptionType}",
                exception.GetType().FullName);
            WriteBootstrap("host_dispose_failed", exception);
            return HostStopResult.Failed;
        }
    }

    /// <summary>
    /// Does not block: it starts or reuses the disposal and only makes sure any failure will be
    /// observed.
    /// </summary>
    public void Dispose()
    {
        Task dispose = EnsureHostDisposeStarted();
        if (dispose.IsFaulted)
        {
            // Reading Exception marks the faulted task's exception as observed.
            _ = dispose.Exception;
        }
        else if (!dispose.IsCompleted)
        {
            _ = ObserveLateHostDisposeAsync(dispose);
        }
    }

    private Task EnsureHostDisposeStarted()
    {
        lock (_disposeGate)
        {
            if (_disposeTask is not null)
            {
                return _disposeTask;
            }
            try
            {
                // An asynchronous disposal is preferred; the synchronous path completes inline.
                if (_host is IAsyncDisposable asyncDisposable)
                {
                    _disposeTask = asyncDisposable.DisposeAsync().AsTask();
                }
                else
                {
                    _host.Dispose();
                    _disposeTask = Task.CompletedTask;
                }
            }
            catch (Exception exception)
            {
                // A synchronous throw from either branch is stored as a faulted task, so callers
                // observe failure by awaiting or inspecting the task.
                _disposeTask = Task.FromException(exception);
            }
            return _disposeTask;
        }
    }

    /// <summary>
    /// Awaits the disposal only to consume its exception; the result is discarded.
    /// </summary>
    private static async Task ObserveLateHostDisposeAsync(Task dispose)
    {
        try
        {
            await dispose.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
