/*
 * Pairs a registration outcome kind with a lease, which may be null.
 */
namespace Mivatro.Application;

public sealed record VoiceOverlayKeyboardRegistrationResult(
    VoiceOverlayKeyboardRegistrationKind Kind,
    VoiceOverlayKeyboardLease? Lease = null);
