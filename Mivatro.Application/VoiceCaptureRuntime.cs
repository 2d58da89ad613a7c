/*
 * Records describing one voice capture. An identity ties an operation to a readiness lease id and
 * revision. An open request pairs that identity with a capture target, and each capture event
 * carries it with either PCM bytes or a level.
 */
using System.Security.Cryptography;

namespace Mivatro.Application;

public sealed record VoiceCaptureIdentity(
    VoiceOperationIdentity Operation,
    Guid ReadinessLeaseId,
    long ReadinessRevision);

public sealed record VoiceCaptureOpenRequest(
    VoiceCaptureIdentity Identity,
    EffectiveCaptureTarget CaptureTarget);

/// <summary>
/// The abstract base lets a consumer take both event kinds through one type and match on the
/// concrete record.
/// </summary>
public abstract record VoiceCaptureEvent(VoiceCaptureIdentity Identity);

public sealed record VoiceCapturePcmEvent(
    VoiceCaptureIdentity Identity,
    ReadOnlyMemory<byte> Pcm16) : VoiceCaptureEvent(Identity);

public sealed record VoiceCaptureLevelEvent(
    VoiceCaptureIdentity Identity,
    double NormalizedLevel) : VoiceCaptureEvent(Identity);
