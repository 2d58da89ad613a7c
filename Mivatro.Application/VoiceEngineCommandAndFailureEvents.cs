/*
 * Defines the event records the attempt engine queues. The command, operation and manual-start
 * events carry a completion source, through which the loop reports a result or a failure to the
 * poster. The two failure events carry only identity and diagnostic data.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

/// <summary>
/// Command and manual-start events pass no identity to the base record, unlike the other three.
/// </summary>
internal sealed record VoiceEngineCommandEvent(
    RuntimeKeyboardCommandEnvelope Envelope,
    CancellationToken GenerationLifetimeCancellation,
    TaskCompletionSource<RuntimeKeyboardAcknowledgement> Completion)
    : VoiceEngineEvent;

internal sealed record VoiceEngineOperationEvent(
    VoiceOperationIdentity Identity,
    VoiceEngineOperationKind Kind,
    TaskCompletionSource<bool> Completion)
    : VoiceEngineEvent(Identity);

internal sealed record VoiceEngineManualStartEvent(
    VoiceManualStartRequest Request,
    CancellationToken CallerCancellation,
    TaskCompletionSource<VoiceManualStartResult> Completion)
    : VoiceEngineEvent;

internal sealed record VoiceEngineReceiverFailureEvent(
    VoiceOperationIdentity Identity,
    string? DiagnosticCode = null,
    TranscriptionRewriteCorrelation? RewriteCorrelation = null)
    : VoiceEngineEvent(Identity);

internal sealed record VoiceEngineFinishBoundaryFailureEvent(
    VoiceOperationIdentity Identity,
    long Generation,
    VoiceAttemptFailureReason Reason)
    : VoiceEngineEvent(Identity, Generation);
