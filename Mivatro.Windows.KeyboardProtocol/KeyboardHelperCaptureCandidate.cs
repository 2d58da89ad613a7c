/*
 * Declares two positional records that each bundle generation, revision and identifier values with
 * an engine epoch and a monotonic observation timestamp.
 */
using System;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Record equality compares Modifiers by array reference, so two candidates holding the same
/// modifier values in separate arrays are unequal.
/// </summary>
public sealed record KeyboardHelperCaptureCandidate(
    Guid SessionId,
    long SessionGeneration,
    long EngineEpoch,
    int Mode,
    Guid ContextId,
    Guid ControlId,
    long StartingDocumentRevision,
    long StartingKeyboardRevision,
    int? PrimaryVirtualKey,
    int[] Modifiers,
    bool IsValid,
    bool PhysicalCleanupComplete,
    long ObservedAtMonotonicTicks);

public sealed record KeyboardHelperRuntimeCandidate(
    long HelperInstanceGeneration,
    long EngineEpoch,
    long KeyboardRevision,
    long ControlRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimeRevision,
    Guid GestureId,
    KeyboardHelperGestureKind GestureKind,
    long ObservedAtMonotonicTicks,
    bool Cancelled);
