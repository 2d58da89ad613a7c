/*
 * Immutable value records describe a keyboard session and a snapshot of platform keyboard control
 * state. The snapshot's comparison method checks only a chosen subset of its fields, so two
 * snapshots can match while differing elsewhere.
 */
using Mivatro.Domain.Keyboard;

namespace Mivatro.Windows.KeyboardProtocol;

public readonly record struct KeyboardSessionHandle(
    Guid SessionId,
    long SessionGeneration,
    long EngineEpoch,
    KeyboardInteractionMode Mode,
    Guid ContextId,
    Guid ControlId,
    long StartingDocumentRevision,
    long StartingKeyboardRevision);

/// <summary>
/// The three trailing counters default to zero, so callers may omit them; ControlRevision takes no
/// part in HasSameVoiceControl.
/// </summary>
public readonly record struct KeyboardPlatformControlSnapshot(
    long EngineEpoch,
    ShortcutBindingSet BindingSet,
    KeyboardInteractionMode Mode,
    KeyboardSessionHandle? SessionHandle,
    RuntimeKeyboardGateSnapshot RuntimeGate,
    long ControlRevision = 0,
    long HelperInstanceGeneration = 0,
    long RuntimePolicyGeneration = 0)
{
    /// <summary>
    /// The session handle is compared by value across all its fields and the modifiers in element
    /// order. Two null runtime gates count as equal, while exactly one null gives false.
    /// </summary>
    public bool HasSameVoiceControl(in KeyboardPlatformControlSnapshot other) =>
        EngineEpoch == other.EngineEpoch &&
        Mode == other.Mode &&
        SessionHandle == other.SessionHandle &&
        HelperInstanceGeneration == other.HelperInstanceGeneration &&
        RuntimePolicyGeneration == other.RuntimePolicyGeneration &&
        BindingSet.KeyboardRevision == other.BindingSet.KeyboardRevision &&
        BindingSet.TriggerMode == other.BindingSet.TriggerMode &&
        BindingSet.Binding.PrimaryVirtualKey == other.BindingSet.Binding.PrimaryVirtualKey &&
        BindingSet.Binding.PhysicalModifiers.SequenceEqual(
            other.BindingSet.Binding.PhysicalModifiers) &&
        ((RuntimeGate is null && other.RuntimeGate is null) ||
         (RuntimeGate is not null &&
          other.RuntimeGate is not null &&
          RuntimeGate.HasSameVoiceState(other.RuntimeGate)));
}
