namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>Admission-ready dismissal from one worker-owned origin with observed time and deadline on the same monotonic clock.</summary>
public sealed record OverlayDismissRequest(
    Guid RequestId,
    Guid GestureId,
    OverlayDismissTarget Target,
    long HelperInstanceGeneration,
    long EngineEpoch,
    long KeyboardRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimePolicyGeneration,
    long ControlRevision,
    long RuntimeRevision,
    TimeSpan ObservedAtMonotonic,
    TimeSpan DeadlineMonotonic);

/// <summary>Bounded terminal matching one dismissal request; unavailable origin fields mean admission did not complete.</summary>
public sealed record OverlayDismissRejection(
    Guid RequestId,
    Guid GestureId,
    OverlayDismissTarget Target,
    long HelperInstanceGeneration,
    long EngineEpoch,
    long KeyboardRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimePolicyGeneration,
    long ControlRevision,
    long RuntimeRevision,
    long? ObservedAtMonotonicTicks,
    long? DeadlineMonotonicTicks,
    KeyboardRejectionReason Reason);

/// <summary>Worker verdict: <see cref="OverlayDismissOutcome.Cancelled"/> only represents a proven cancellation before entry.</summary>
public sealed record OverlayDismissResult(
    OverlayDismissOutcome Outcome,
    KeyboardRejectionReason Reason = KeyboardRejectionReason.None);
