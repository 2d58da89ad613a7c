namespace Mivatro.Application;

using Mivatro.Domain;
using System.Threading.Tasks;

/// <summary>
/// Serialized events observed by the single voice-engine owner loop.
/// Transcription events carry their stale-detection connection generation.
/// </summary>
internal abstract record VoiceEngineEvent(
    VoiceOperationIdentity? Identity = null,
    long ConnectionGeneration = 0);

/// <summary>
/// Wraps a capture event, taking its operation identity; a capture has no connection generation,
/// so it carries 0.
/// </summary>
internal sealed record VoiceEngineCaptureEvent(
    VoiceCaptureEvent Capture) : VoiceEngineEvent(
        Capture.Identity.Operation,
        0);

/// <summary>
/// Carries generation 0, since an overflow is keyed only by operation identity.
/// </summary>
internal sealed record VoiceEngineCaptureOverflowEvent(
    VoiceOperationIdentity Identity) : VoiceEngineEvent(Identity, 0);

/// <summary>
/// Identity is derived from the transcription event, pairing it with the operation it belongs to.
/// </summary>
internal sealed record VoiceEngineTranscriptionEvent(
    TranscriptionEvent Event) : VoiceEngineEvent(
        Event.Identity,
        Event.ConnectionGeneration);

/// <summary>
/// The loop completes Completion once it reaches this event, so every event queued earlier has been
/// handled.
/// </summary>
internal sealed record VoiceEngineBarrierEvent(
    VoiceOperationIdentity Identity,
    TaskCompletionSource<bool> Completion) : VoiceEngineEvent(Identity, 0);
