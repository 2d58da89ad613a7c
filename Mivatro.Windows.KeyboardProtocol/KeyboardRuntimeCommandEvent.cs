/*
 * Declares one readonly positional record struct carrying a runtime keyboard command with its
 * revisions, sequence numbers, deadline and consumer identity; equality compares every field.
 */
using System;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// The two provisional fields default to null, so callers may omit them.
/// </summary>
public readonly record struct KeyboardRuntimeCommandEvent(
    long EngineEpoch,
    long KeyboardRevision,
    long ControlRevision,
    long? SessionGeneration,
    Guid GestureId,
    Guid CommandId,
    long CommandSequence,
    RuntimeKeyboardGestureKind GestureKind,
    RuntimeKeyboardAction Action,
    TimeSpan EmittedAtMonotonic,
    TimeSpan DeadlineMonotonic,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimeRevision,
    long HelperInstanceGeneration,
    long LastAppliedCommandSequence,
    Guid? ProvisionalCommandId = null,
    long? ProvisionalCommandSequence = null);
