/*
 * Two contracts for runtime keyboard commands. One receives identity updates made of four
 * counters: engine epoch, keyboard revision, control revision and helper generation. The queue
 * takes a command stamped with those counters plus sequencing, consumer, timing and id fields.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public interface IRuntimeKeyboardCommandIdentitySink
{
    void UpdateRuntimeCommandIdentity(
        long engineEpoch,
        long keyboardRevision,
        long controlRevision,
        long helperInstanceGeneration);
}

public interface IRuntimeKeyboardCommandQueue
{
    /// <summary>
    /// Both provisional parameters default to null, so callers without a provisional command can
    /// omit them. Emission time and deadline are monotonic TimeSpans.
    /// </summary>
    RuntimeKeyboardCommandSubmission TryEnqueue(
        RuntimeKeyboardAction action,
        RuntimeKeyboardGestureKind gestureKind,
        Guid gestureId,
        long engineEpoch,
        long keyboardRevision,
        long controlRevision,
        long helperInstanceGeneration,
        long lastAppliedCommandSequence,
        long runtimeRevision,
        Guid consumerId,
        long consumerGeneration,
        TimeSpan emittedAtMonotonic,
        TimeSpan deadlineMonotonic,
        Guid commandId,
        long commandSequence,
        Guid? provisionalCommandId = null,
        long? provisionalCommandSequence = null);
}
