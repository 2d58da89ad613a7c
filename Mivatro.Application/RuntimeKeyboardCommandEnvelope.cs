/*
 * Defines two immutable keyboard envelopes: a command with sequence, revision, consumer and policy
 * values plus monotonic emit and deadline times, and a candidate recording an observed gesture,
 * its revisions and a cancelled flag.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed record RuntimeKeyboardCommandEnvelope(
    Guid CommandId,
    long CommandSequence,
    Guid GestureId,
    long EngineEpoch,
    long KeyboardRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimePolicyGeneration,
    CancellationToken RuntimePolicyLifetimeCancellation,
    TimeSpan EmittedAtMonotonic,
    TimeSpan DeadlineMonotonic,
    RuntimeKeyboardAction ExplicitAction,
    RuntimeKeyboardGestureKind GestureKind)
{
    /// <summary>
    /// These init-only properties are not constructor parameters, so they stay 0 unless set by an
    /// object initializer or a with expression.
    /// </summary>
    public long ControlRevision { get; init; }
    public long HelperInstanceGeneration { get; init; }
    public long LastAppliedCommandSequence { get; init; }
    public long RuntimeRevision { get; init; }
    /// <summary>
    /// Being internal, only this assembly can set it, and it defaults to false.
    /// </summary>
    internal bool AllowOnboardingTestMode { get; init; }
}

public sealed record RuntimeKeyboardCandidateEnvelope(
    Guid GestureId,
    RuntimeKeyboardGestureKind GestureKind,
    long EngineEpoch,
    long KeyboardRevision,
    long ControlRevision,
    long HelperInstanceGeneration,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimeRevision,
    long RuntimePolicyGeneration,
    CancellationToken RuntimePolicyLifetimeCancellation,
    TimeSpan ObservedAtMonotonic,
    bool Cancelled);
