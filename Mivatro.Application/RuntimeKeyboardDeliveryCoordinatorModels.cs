namespace Mivatro.Application;

/// <summary>
/// Lease defaults to null, so a result built without one carries no lease and callers must check it
/// before use.
/// </summary>
public sealed record RuntimeKeyboardConsumerRegistrationResult(RuntimeKeyboardConsumerRegistrationKind Kind, RuntimeKeyboardConsumerLease? Lease = null);
/// <summary>
/// Outcome and Failure both default to null, and Acknowledgement is set separately through an
/// object initializer, so a result may carry any mix of these beside the Delivered flag.
/// </summary>
public sealed record RuntimeKeyboardDeliveryResult(bool Delivered, Mivatro.Windows.KeyboardProtocol.RuntimeKeyboardAcknowledgementOutcome? Outcome = null, RuntimeDeliveryFailureCode? Failure = null)
{
    public Mivatro.Windows.KeyboardProtocol.RuntimeKeyboardAcknowledgement? Acknowledgement { get; init; }
}
/// <summary>
/// Envelope and Completion default to null and RejectionReason to None, so one record describes
/// both an accepted submission with its pending delivery task and a rejected one.
/// </summary>
public sealed record RuntimeKeyboardCommandSubmission(
    RuntimeKeyboardSubmissionKind Kind,
    RuntimeKeyboardCommandEnvelope? Envelope = null,
    Task<RuntimeKeyboardDeliveryResult>? Completion = null,
    Mivatro.Windows.KeyboardProtocol.KeyboardRejectionReason RejectionReason = Mivatro.Windows.KeyboardProtocol.KeyboardRejectionReason.None);

/// <summary>
/// Every operation forwards to the owning coordinator together with this lease's token, so the
/// coordinator, not the lease, decides whether each call applies.
/// </summary>
public sealed class RuntimeKeyboardConsumerLease
{
    private readonly RuntimeKeyboardDeliveryCoordinator _owner;

    internal bool InvalidatedForEngine { get; set; }
    internal RuntimeKeyboardConsumerLease(RuntimeKeyboardDeliveryCoordinator owner, RuntimeKeyboardConsumerToken token, CancellationToken lifetimeCancellation)
    {
        _owner = owner;
        Token = token;
        LifetimeCancellation = lifetimeCancellation;
    }

    public RuntimeKeyboardConsumerToken Token { get; }
    public Guid ConsumerId => Token.ConsumerId;
    public long ConsumerGeneration => Token.ConsumerGeneration;
    public CancellationToken LifetimeCancellation { get; }
    public bool TryGetCurrentRuntimePolicy(out long generation, out CancellationToken lifetime) =>
        _owner.TryGetCurrentRuntimePolicy(Token, out generation, out lifetime);
    public bool PublishGate(Mivatro.Windows.KeyboardProtocol.RuntimeKeyboardGateSnapshot snapshot) => _owner.PublishGateSnapshot(Token, snapshot);
    public bool ConfirmHoldLeaseClosed(Guid gestureId) => _owner.ConfirmHoldLeaseClosed(Token, gestureId);
    /// <summary>
    /// Closing delegates to the coordinator's detach for this token; the cancellation token
    /// defaults to none.
    /// </summary>
    public ValueTask<bool> CloseAsync(CancellationToken cancellationToken = default) => _owner.DetachAsync(Token, cancellationToken);
}
