/*
 * Pairs a requested microphone selection with its resolved capture target and an optional fallback
 * reason.
 */
using Mivatro.Domain;

namespace Mivatro.Application;

public sealed record SelectionResolution(
    MicrophoneSelection RequestedSelection,
    EffectiveCaptureTarget EffectiveCaptureTarget,
    SelectionFallbackReason? FallbackReason);
