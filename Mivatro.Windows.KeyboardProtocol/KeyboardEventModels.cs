/*
 * Declares two readonly record structs, compared by value, that carry keyboard events: a semantic
 * gesture with its intent, and a shortcut-binding candidate from a capture session.
 */
using System;
using Mivatro.Domain.Keyboard;

namespace Mivatro.Windows.KeyboardProtocol;

public readonly record struct KeyboardSemanticEvent(
    long EngineEpoch,
    long KeyboardRevision,
    long? SessionGeneration,
    Guid GestureId,
    KeyboardGestureIntent Intent,
    TimeSpan ObservedAtMonotonic)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set by an object initializer or a with
    /// expression.
    /// </summary>
    public TimeSpan? ObservedAtSystemMonotonic { get; init; }

    public KeyboardPlatformControlSnapshot? ObservedControl { get; init; }
}

public readonly record struct KeyboardCaptureCandidateEvent(
    KeyboardSessionHandle SessionHandle,
    ShortcutBindingCandidateResult Candidate,
    bool PhysicalCleanupComplete,
    TimeSpan ObservedAtMonotonic);
