/*
 * Turns the lifecycle of a keyboard overlay dismissal into local diagnostic events, recording an
 * Apply stage nested inside an Operation stage. OverlayStarted opens both stages, and then
 * OverlayRejected or OverlayResult closes them. Every event carries the Interaction feature, a
 * DismissOverlay context whose effective topic is Apply, and keyboard details copied from the
 * request or the rejection. The value returned by each TryRecord call is ignored, so a record that
 * does not take never interrupts the dismissal flow.
 */
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

internal static class KeyboardDiagnosticRecorder
{
    /// <summary>
    /// Names that match map one to one, while Unavailable and ShutdownRequired both become
    /// Unavailable; any other value, including an undeclared numeric one, falls through to Stale.
    /// </summary>
    internal static DiagnosticReason Reason(KeyboardRejectionReason reason) => reason switch
    {
        KeyboardRejectionReason.None => DiagnosticReason.None,
        KeyboardRejectionReason.Invalid => DiagnosticReason.Invalid,
        KeyboardRejectionReason.Late => DiagnosticReason.Late,
        KeyboardRejectionReason.Busy => DiagnosticReason.Busy,
        KeyboardRejectionReason.Duplicate => DiagnosticReason.Duplicate,
        KeyboardRejectionReason.Unconfirmed => DiagnosticReason.Unconfirmed,
        KeyboardRejectionReason.BufferOverflow => DiagnosticReason.BufferOverflow,
        KeyboardRejectionReason.Unavailable or KeyboardRejectionReason.ShutdownRequired => DiagnosticReason.Unavailable,
        KeyboardRejectionReason.Unknown => DiagnosticReason.Unknown,
        _ => DiagnosticReason.Stale
    };

    /// <summary>
    /// Operation is recorded before Apply so that Apply opens inside Operation; with no result, the
    /// reason is None and the outcome is null.
    /// </summary>
    internal static void OverlayStarted(ILocalDiagnostics diagnostics, OverlayDismissRequest request)
    {
        diagnostics.TryRecord(Event(request, DiagnosticStage.Operation, DiagnosticKind.Started));
        diagnostics.TryRecord(Event(request, DiagnosticStage.Apply, DiagnosticKind.Started));
    }

    internal static void OverlayRejected(
        ILocalDiagnostics diagnostics,
        OverlayDismissRejection rejection)
    {
        // Identifiers come from the rejection itself because no request is available here.
        DiagnosticContext context = new(
            rejection.RequestId,
            GestureId: rejection.GestureId,
            HelperInstanceGeneration: rejection.HelperInstanceGeneration,
            EffectiveTopic: DiagnosticStage.Apply,
            Action: DiagnosticAction.DismissOverlay);
        // Tick values are taken as raw longs from the rejection, and the outcome is fixed to
        // Rejected.
        KeyboardDiagnosticDetails details = new(
            rejection.Reason,
            rejection.ConsumerId,
            rejection.ConsumerGeneration,
            rejection.EngineEpoch,
            rejection.KeyboardRevision,
            rejection.ControlRevision,
            rejection.RuntimeRevision,
            rejection.RuntimePolicyGeneration,
            rejection.ObservedAtMonotonicTicks,
            rejection.DeadlineMonotonicTicks,
            rejection.Target,
            OverlayDismissOutcome.Rejected);
        // Rejected events come first, with reason None; the rejection reason shows only in the
        // keyboard details.
        foreach (DiagnosticStage stage in new[] { DiagnosticStage.Operation, DiagnosticStage.Apply })
        {
            diagnostics.TryRecord(new LocalDiagnosticEvent(
                DiagnosticFeature.Interaction,
                stage,
                DiagnosticKind.Rejected,
                context,
                Reason: DiagnosticReason.None,
                Keyboard: details));
        }
        // Failed events then close the stages in reverse, inner Apply before outer Operation, this
        // time with the mapped reason, so one rejection yields four events.
        foreach (DiagnosticStage stage in new[] { DiagnosticStage.Apply, DiagnosticStage.Operation })
        {
            diagnostics.TryRecord(new LocalDiagnosticEvent(
                DiagnosticFeature.Interaction,
                stage,
                DiagnosticKind.Failed,
                context,
                Reason(rejection.Reason),
                Keyboard: details));
        }
    }

    internal static OverlayDismissResult OverlayResult(
        ILocalDiagnostics diagnostics,
        OverlayDismissRequest request,
        OverlayDismissResult result)
    {
        // An outcome not listed here, such as Rejected, maps to DiagnosticKind.Rejected.
        DiagnosticKind kind = result.Outcome switch
        {
            OverlayDismissOutcome.Applied => DiagnosticKind.Observed,
            OverlayDismissOutcome.Cancelled => DiagnosticKind.Completed,
            OverlayDismissOutcome.Failed => DiagnosticKind.Failed,
            OverlayDismissOutcome.Skipped or OverlayDismissOutcome.Duplicate => DiagnosticKind.Skipped,
            _ => DiagnosticKind.Rejected
        };
        diagnostics.TryRecord(Event(request, DiagnosticStage.Apply, kind, result));
        // Applied records only Apply as Observed and leaves Operation without a closing event;
        // Cancelled, for example, records Completed for Apply and then for Operation.
        if (kind != DiagnosticKind.Observed)
            diagnostics.TryRecord(Event(request, DiagnosticStage.Operation, kind, result));
        // The result is handed back unchanged so that a caller can record it and return it in one
        // expression.
        return result;
    }

    private static LocalDiagnosticEvent Event(
        OverlayDismissRequest request,
        DiagnosticStage stage,
        DiagnosticKind kind,
        OverlayDismissResult? result = null) =>
        new(
            DiagnosticFeature.Interaction,
            stage,
            kind,
            new DiagnosticContext(
                request.RequestId,
                GestureId: request.GestureId,
                HelperInstanceGeneration: request.HelperInstanceGeneration,
                EffectiveTopic: DiagnosticStage.Apply,
                Action: DiagnosticAction.DismissOverlay),
            Reason(result?.Reason ?? KeyboardRejectionReason.None),
            Keyboard: new KeyboardDiagnosticDetails(
                result?.Reason ?? KeyboardRejectionReason.None,
                request.ConsumerId,
                request.ConsumerGeneration,
                request.EngineEpoch,
                request.KeyboardRevision,
                request.ControlRevision,
                request.RuntimeRevision,
                request.RuntimePolicyGeneration,
                request.ObservedAtMonotonic.Ticks,
                request.DeadlineMonotonic.Ticks,
                request.Target,
                result?.Outcome));
}
