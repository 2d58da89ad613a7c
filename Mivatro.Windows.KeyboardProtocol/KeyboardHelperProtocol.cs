/*
 * Immutable positional records for overlay-dismiss requests, overlay control updates and semantic
 * events, each stamped with epoch, generation and revision counters; as records they compare by
 * value, so instances with equal fields are equal.
 */
using System;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Observed and deadline times are both given in monotonic ticks, on one shared scale.
/// </summary>
public sealed record KeyboardHelperOverlayDismissRequest(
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
    long ObservedAtMonotonicTicks,
    long DeadlineMonotonicTicks);

/// <summary>
/// Carries its own UpdateSequence alongside ControlRevision.
/// </summary>
public sealed record KeyboardHelperOverlayControlUpdate(
    long HelperInstanceGeneration,
    long EngineEpoch,
    long ControlRevision,
    long UpdateSequence,
    bool CanDismissOverlay,
    OverlayDismissTarget Target);

/// <summary>
/// SessionGeneration is nullable, so an event may carry no session stamp.
/// </summary>
public sealed record KeyboardHelperSemanticEvent(
    long EngineEpoch,
    long KeyboardRevision,
    long? SessionGeneration,
    Guid GestureId,
    string Intent,
    long ObservedAtMonotonicTicks);
