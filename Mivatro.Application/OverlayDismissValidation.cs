/*
 * Checks an overlay dismiss request against the current helper, engine, keyboard revision,
 * consumer, policy, mode, clock and target, and returns the first rejection reason found, or None.
 * Shape checks run first, so a malformed request gets InvalidContract before any staleness
 * comparison. Each later check returns at once, so their order decides which reason is reported
 * when several apply.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

internal static class OverlayDismissValidation
{
    internal static KeyboardRejectionReason Validate(
        OverlayDismissRequest request,
        KeyboardCapabilitySnapshot capability,
        long? engine,
        long? keyboard,
        long? helper,
        RuntimeKeyboardConsumerToken consumer,
        CancellationToken consumerLifetime,
        OverlayDismissTarget target,
        TimeSpan now)
    {
        // The window from observed to deadline must be positive and no longer than
        // OverlayDismissTimeout, so a deadline equal to the observed time is rejected.
        // KeyboardRevision may be zero, unlike the generations and the epoch.
        if (request.RequestId == Guid.Empty || request.GestureId == Guid.Empty ||
            request.Target is not { RegistrationGeneration: > 0, PresentationGeneration: > 0 } ||
            request.HelperInstanceGeneration <= 0 || request.EngineEpoch <= 0 || request.KeyboardRevision < 0 ||
            request.ConsumerId == Guid.Empty || request.ConsumerGeneration <= 0 ||
            request.ObservedAtMonotonic < TimeSpan.Zero ||
            request.DeadlineMonotonic <= request.ObservedAtMonotonic ||
            request.DeadlineMonotonic - request.ObservedAtMonotonic >
                Mivatro.Windows.KeyboardProtocol.KeyboardMonotonicClock.OverlayDismissTimeout)
        {
            return KeyboardRejectionReason.InvalidContract;
        }

        // The current values are nullable, so a null helper, engine or keyboard never matches and
        // yields its stale reason.
        if (request.HelperInstanceGeneration != helper)
        {
            return KeyboardRejectionReason.StaleHelper;
        }
        if (request.EngineEpoch != engine)
        {
            return KeyboardRejectionReason.StaleEngine;
        }
        if (request.KeyboardRevision != keyboard)
        {
            return KeyboardRejectionReason.StaleKeyboardRevision;
        }
        if (request.ConsumerId != consumer.ConsumerId ||
            request.ConsumerGeneration != consumer.ConsumerGeneration)
        {
            return KeyboardRejectionReason.StaleConsumer;
        }
        if (request.RuntimePolicyGeneration != capability.RuntimePolicyGeneration)
        {
            return KeyboardRejectionReason.PolicyMismatch;
        }
        // Cancellation is checked only after identity and policy match, so a stale request reports
        // staleness rather than Cancelled.
        if (consumerLifetime.IsCancellationRequested ||
            capability.RuntimePolicyLifetimeCancellation.IsCancellationRequested)
        {
            return KeyboardRejectionReason.Cancelled;
        }
        if (capability.BaseMode != KeyboardRuntimeBaseMode.KeyIn ||
            capability.EffectiveMode != KeyboardInteractionMode.General)
        {
            return KeyboardRejectionReason.PreconditionChanged;
        }
        // The deadline is exclusive: a now equal to it already counts as stale.
        if (now >= request.DeadlineMonotonic)
        {
            return KeyboardRejectionReason.StaleMonotonic;
        }
        if (request.Target != target)
        {
            return KeyboardRejectionReason.TargetChanged;
        }

        return KeyboardRejectionReason.None;
    }
}
