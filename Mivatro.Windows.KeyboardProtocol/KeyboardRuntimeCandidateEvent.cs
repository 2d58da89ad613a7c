namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Carries only the compact descriptive fields needed by the v1 keyboard
/// runtime core. The gesture kind uses runtime-owned values, never OS enums.
/// </summary>
public readonly record struct KeyboardRuntimeCandidateEvent(
    long EngineEpoch,
    long KeyboardRevision,
    long ControlRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    long RuntimeRevision,
    long HelperInstanceGeneration,
    Guid GestureId,
    RuntimeKeyboardGestureKind GestureKind,
    TimeSpan ObservedAtMonotonic,
    bool Cancelled = false);
