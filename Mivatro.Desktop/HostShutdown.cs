/*
 * Runs a two-phase cooperative shutdown across a fixed, ordered set of uniquely named participants
 * under one shared time limit. HostShutdownDeadline builds the context, whose token is cancelled
 * by either the caller's token or a timer set to the timeout. BeginShutdown invokes every
 * participant's Quiesce step at once. Each participant's Cleanup step then waits for a shared
 * launch signal and for that same participant's Quiesce task before it starts. Every step ends as
 * a status outcome rather than an exception, phase reports gather the outcomes in participant
 * order, and the final report joins both phases.
 */
using Microsoft.Extensions.Logging;

namespace Mivatro.Desktop;

/// <summary>Describes deadline-backed cooperative shutdown after shutdown admission closes.</summary>
/// <remarks>Initiates Quiesce for every participant, then launches Cleanup after all Quiesce calls have been invoked. Returning completes a step; expiry requests cooperative cancellation, but no step forcibly terminates work.</remarks>
public sealed class HostShutdownContext
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _timeout;

    internal HostShutdownContext(
        TimeProvider timeProvider,
        long startedTimestamp,
        long deadlineTimestamp,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        _timeProvider = timeProvider;
        StartedTimestamp = startedTimestamp;
        DeadlineTimestamp = deadlineTimestamp;
        _timeout = timeout;
        CancellationToken = cancellationToken;
    }

    public CancellationToken CancellationToken { get; }

    public long DeadlineTimestamp { get; }

    public long StartedTimestamp { get; }

    public long TimestampFrequency => _timeProvider.TimestampFrequency;

    /// <summary>
    /// True once elapsed time reaches the full timeout, because RemainingTime clamps to zero from
    /// that point on.
    /// </summary>
    public bool DeadlineReached => RemainingTime == TimeSpan.Zero;

    /// <summary>
    /// Measured from StartedTimestamp against the stored timeout, not from DeadlineTimestamp. With
    /// a 5 s timeout, 3.2 s elapsed gives 1.8 s, and 6 s elapsed is clamped to zero.
    /// </summary>
    public TimeSpan RemainingTime
    {
        get
        {
            var elapsed = _timeProvider.GetElapsedTime(StartedTimestamp, _timeProvider.GetTimestamp());
            var remaining = _timeout - elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }
}

/// <summary>
/// Result of one participant in one phase; its name comes from the participant as given.
/// </summary>
public sealed record HostShutdownStepOutcome(
    string ParticipantName,
    HostShutdownPhase Phase,
    HostShutdownStepStatus Status);

/// <summary>Summarizes one shutdown phase for every participant; success alone means every step completed before expiry cancellation.</summary>
public sealed class HostShutdownPhaseReport
{
    private readonly IReadOnlyList<HostShutdownStepOutcome> _outcomes;

    internal HostShutdownPhaseReport(
        HostShutdownPhase phase,
        int participantCount,
        IReadOnlyList<HostShutdownStepOutcome> outcomes)
    {
        Phase = phase;
        ParticipantCount = participantCount;
        _outcomes = outcomes;
    }

    /// <summary>
    /// Counts Completed outcomes against the participant count, so any TimedOut, Canceled or Failed
    /// step makes this false. With zero participants it is true, since 0 equals 0.
    /// </summary>
    public bool Completed => _outcomes.Count(outcome => outcome.Status == HostShutdownStepStatus.Completed) == ParticipantCount;

    public IReadOnlyList<HostShutdownStepOutcome> Outcomes => _outcomes;

    public int ParticipantCount { get; }

    public HostShutdownPhase Phase { get; }
}

/// <summary>Summarizes quiesce and cleanup without rolling cleanup completion up into quiesce acknowledgment.</summary>
public sealed class HostShutdownReport
{
    private readonly IReadOnlyList<HostShutdownStepOutcome> _outcomes;

    internal HostShutdownReport(
        HostShutdownPhaseReport quiesce,
        HostShutdownPhaseReport cleanup)
    {
        Quiesce = quiesce;
        Cleanup = cleanup;
        // Copied into an array once, so with N participants this holds 2N entries in a fixed
        // order.
        _outcomes = quiesce.Outcomes.Concat(cleanup.Outcomes).ToArray();
    }

    public HostShutdownPhaseReport Cleanup { get; }

    public bool CleanupCompleted => Cleanup.Completed;

    /// <summary>Contains the quiesce steps of all participants, followed by their cleanup steps.</summary>
    public IReadOnlyList<HostShutdownStepOutcome> Outcomes => _outcomes;

    public HostShutdownPhaseReport Quiesce { get; }

    public bool QuiesceAcknowledged => Quiesce.Completed;

    public bool Succeeded => QuiesceAcknowledged && CleanupCompleted;
}

/// <summary>Carries phase tasks whose awaits observe participant failures; report tasks alone retain no exceptions.</summary>
public sealed class HostShutdownExecution
{
    /// <summary>
    /// Quiesce resolves when every quiesce outcome is recorded, and Completion resolves when both
    /// phases are.
    /// </summary>
    internal HostShutdownExecution(Task<HostShutdownPhaseReport> quiesce, Task<HostShutdownReport> completion)
    {
        Quiesce = quiesce;
        Completion = completion;
    }

    public Task<HostShutdownReport> Completion { get; }

    public Task<HostShutdownPhaseReport> Quiesce { get; }
}

/// <summary>Provides one expiry for both cooperative phases, including cleanup work that begins after quiesce returns.</summary>
public sealed class HostShutdownOptions
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    public HostShutdownOptions(TimeSpan timeout)
    {
        // Zero or negative timeouts are rejected here, and HostShutdownDeadline applies the same
        // check.
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        Timeout = timeout;
    }

    public static HostShutdownOptions Default { get; } = new(DefaultTimeout);

    public TimeSpan Timeout { get; }
}

internal sealed class HostShutdownDeadline : IDisposable
{
    /// <summary>
    /// Cancels itself after the timeout, as measured by the supplied TimeProvider.
    /// </summary>
    private readonly CancellationTokenSource _deadlineCancellation;
    /// <summary>
    /// Linked to the caller's token and the deadline token, so the context token cancels when
    /// either one does.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCancellation;

    internal HostShutdownDeadline(TimeProvider timeProvider, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);

        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        var startedTimestamp = timeProvider.GetTimestamp();
        var deadlineTimestamp = CalculateDeadlineTimestamp(startedTimestamp, timeout, timeProvider.TimestampFrequency);
        _deadlineCancellation = new CancellationTokenSource(timeout, timeProvider);
        _shutdownCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _deadlineCancellation.Token);
        Context = new HostShutdownContext(
            timeProvider,
            startedTimestamp,
            deadlineTimestamp,
            timeout,
            _shutdownCancellation.Token);
    }

    internal HostShutdownContext Context { get; }

    /// <summary>
    /// Also checks elapsed time, so expiry counts even before the timer callback has cancelled the
    /// source.
    /// </summary>
    internal bool DeadlineCancellationRequested => _deadlineCancellation.IsCancellationRequested || Context.DeadlineReached;

    public void Dispose()
    {
        _shutdownCancellation.Dispose();
        _deadlineCancellation.Dispose();
    }

    private static long CalculateDeadlineTimestamp(
        long startedTimestamp,
        TimeSpan timeout,
        long timestampFrequency)
    {
        // Converts the timeout to ticks. For example, 5 s at a frequency of 10,000,000 gives
        // 50,000,000 ticks, and a fractional tick is rounded up below.
        var elapsedTimestamps = timeout.TotalSeconds * timestampFrequency;

        if (elapsedTimestamps > long.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        // checked makes a sum past long.MaxValue throw OverflowException instead of wrapping.
        return checked(startedTimestamp + (long)Math.Ceiling(elapsedTimestamps));
    }
}

/// <summary>Owns application shutdown sequencing after Desktop admission closes; it never terminates the process.</summary>
public sealed class HostShutdownOrchestrator
{
    private readonly ILogger<HostShutdownOrchestrator> _logger;
    private readonly IReadOnlyList<IHostShutdownParticipant> _participants;

    public HostShutdownOrchestrator(
        IEnumerable<IHostShutdownParticipant> participants,
        ILogger<HostShutdownOrchestrator> logger)
    {
        ArgumentNullException.ThrowIfNull(participants);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Snapshot keeps the order fixed, and BeginShutdown relies on that order to pair each
        // participant with its quiesce task by index.
        _participants = participants.ToArray();

        if (_participants.Any(participant => string.IsNullOrWhiteSpace(participant.Name)))
        {
            throw new ArgumentException("Shutdown participant names must not be empty.", nameof(participants));
        }

        // Ordinal comparison, so names that differ only in case count as distinct.
        if (_participants.Select(participant => participant.Name).Distinct(StringComparer.Ordinal).Count() != _participants.Count)
        {
            throw new ArgumentException("Shutdown participant names must be unique.", nameof(participants));
        }
    }

    public HostShutdownExecution BeginShutdown(HostShutdownContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // ToArray invokes every participant's quiesce step exactly once, right here, before any
        // cleanup wrapper is created.
        var quiesceOperations = _participants
            .Select(participant => RunParticipantAsync(participant, HostShutdownPhase.Quiesce, context))
            .ToArray();
        // Gate for all cleanup steps. Asynchronous continuations keep SetResult from running
        // cleanup code inline on the caller's thread.
        var cleanupLaunch = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var executions = _participants
            .Select((participant, index) => new ParticipantExecution(
                quiesceOperations[index],
                RunCleanupAfterQuiesceAsync(participant, context, quiesceOperations[index], cleanupLaunch.Task)))
            .ToArray();
        // Released only after every cleanup wrapper exists, which in turn is only after every
        // quiesce call has been made.
        cleanupLaunch.SetResult();

        var quiesce = CreatePhaseReportAsync(
            HostShutdownPhase.Quiesce,
            executions.Select(execution => execution.Quiesce).ToArray());
        var cleanup = CreatePhaseReportAsync(
            HostShutdownPhase.Cleanup,
            executions.Select(execution => execution.Cleanup).ToArray());
        return new HostShutdownExecution(quiesce, CreateReportAsync(quiesce, cleanup));
    }

    private async Task<HostShutdownStepOutcome> RunCleanupAfterQuiesceAsync(
        IHostShutdownParticipant participant,
        HostShutdownContext context,
        Task<HostShutdownStepOutcome> quiesce,
        Task cleanupLaunch)
    {
        await cleanupLaunch.ConfigureAwait(false);
        _ = await quiesce.ConfigureAwait(false); // Cleanup begins only after every Quiesce call has been invoked.
        // Cleanup runs whatever status quiesce ended with, because RunParticipantAsync turns
        // failures and cancellations into outcomes instead of throwing.
        return await RunParticipantAsync(participant, HostShutdownPhase.Cleanup, context).ConfigureAwait(false);
    }

    private async Task<HostShutdownPhaseReport> CreatePhaseReportAsync(
        HostShutdownPhase phase,
        Task<HostShutdownStepOutcome>[] outcomes)
    {
        // WhenAll returns results in input order, so the outcomes follow participant order.
        var completed = await Task.WhenAll(outcomes).ConfigureAwait(false);
        return new HostShutdownPhaseReport(phase, _participants.Count, completed);
    }

    private static async Task<HostShutdownReport> CreateReportAsync(
        Task<HostShutdownPhaseReport> quiesce,
        Task<HostShutdownPhaseReport> cleanup)
    {
        // The full report waits for both phase reports, quiesce first.
        var quiesceReport = await quiesce.ConfigureAwait(false);
        var cleanupReport = await cleanup.ConfigureAwait(false);
        return new HostShutdownReport(quiesceReport, cleanupReport);
    }

    private async Task<HostShutdownStepOutcome> RunParticipantAsync(
        IHostShutdownParticipant participant,
        HostShutdownPhase phase,
        HostShutdownContext context)
    {
        try
        {
            // If the token is already cancelled, the participant is never invoked and the step is
            // recorded as TimedOut or Canceled.
            context.CancellationToken.ThrowIfCancellationRequested();

            var operation = phase == HostShutdownPhase.Quiesce
                ? participant.QuiesceAsync(context)
                : participant.CleanupAsync(context);
            // WaitAsync only stops waiting when the token cancels; the participant's own operation
            // keeps running.
            await operation.WaitAsync(context.CancellationToken).ConfigureAwait(false);

            // A step that returns after expiry still counts as TimedOut. For example, a return at
            // 5.1 s against a 5 s timeout.
            var status = context.DeadlineReached
                ? HostShutdownStepStatus.TimedOut
                : HostShutdownStepStatus.Completed;
            return new HostShutdownStepOutcome(participant.Name, phase, status);
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            // Canceled means the caller's token fired before the deadline. A cancellation
            // exception raised while the context token is not cancelled falls through to the
            // Failed branch.
            var status = context.DeadlineReached
                ? HostShutdownStepStatus.TimedOut
                : HostShutdownStepStatus.Canceled;
            return new HostShutdownStepOutcome(participant.Name, phase, status);
        }
        catch (Exception caught)
        {
            // Log exception type only: shutdown may own local paths or other diagnostic data.
            _logger.LogError(
                "Host shutdown participant failed. Participant: {Participant}; Phase: {Phase}; ExceptionType: {ExceptionType}",
                participant.Name,
                phase,
                caught.GetType().FullName);
            // Any other exception becomes Failed, including one thrown synchronously by the
            // participant call.
            return new HostShutdownStepOutcome(participant.Name, phase, HostShutdownStepStatus.Failed);
        }
    }

    private sealed record ParticipantExecution(Task<HostShutdownStepOutcome> Quiesce, Task<HostShutdownStepOutcome> Cleanup);
}
