using System.Text.Json.Serialization;

namespace Mivatro.Windows.KeyboardProtocol;

/// <summary>
/// Echoes command, consumer and generation identifiers so the receiver can match this
/// acknowledgement to exactly one command and consumer.
/// </summary>
public sealed record RuntimeKeyboardAcknowledgement(
    Guid CommandId,
    long CommandSequence,
    Guid GestureId,
    long EngineEpoch,
    long KeyboardRevision,
    Guid ConsumerId,
    long ConsumerGeneration,
    RuntimeKeyboardGateSnapshot GateSnapshot,
    RuntimeKeyboardAcknowledgementOutcome Outcome,
    bool HoldLeaseEstablished = false,
    long ControlRevision = 0,
    long RuntimeRevision = 0,
    long HelperInstanceGeneration = 0,
    long LastAppliedCommandSequence = 0)
{
    // Side effects are local-only and deliberately excluded from named pipe JSON.
    // Mivatro.Runtime must commit its reducer transition before InTransaction calls this delegate.
    [JsonIgnore]
    public Action? DeferredSideEffects { get; init; }

    // Carries structured Runtime rejection metadata inside the local helper process so
    // fail-closed grace does not parse Diagnostics strings to distinguish causes.
    [JsonIgnore]
    public KeyboardRejectionReason RejectionReason { get; init; }
}
