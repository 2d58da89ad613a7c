/*
 * Records for delivering final voice text. A commit bundles the text envelope, a pending delivery
 * barrier, an account binding and two cancellation tokens; the user token defaults to none. A
 * result reports the attempt, generations and optional outcome.
 */
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Mivatro.Application;

public sealed record VoiceFinalTextCommit(
    VoiceFinalTextEnvelope Envelope,
    VoiceDeliveryPendingBarrier DeliveryBarrier,
    AuthenticationAccountBinding AccountBinding,
    CancellationToken RuntimePolicyLifetimeCancellation,
    CancellationToken UserCancellation = default);

public sealed record VoiceDeliveryResult(
    VoiceAttemptId AttemptId,
    long OwnerGeneration,
    long DeliveryGeneration,
    VoiceDeliveryOutcomeKind? Outcome = null)
{
    /// <summary>
    /// Telemetry sits outside the positional parameters, so callers set it with an object
    /// initializer or leave it null.
    /// </summary>
    public TextDeliveryTelemetry? Telemetry { get; init; }
}
