/*
 * Defines an immutable positional record that holds one snapshot of keyboard helper control state:
 * generation and revision counters, capability flags, a binding payload and optional session
 * identity.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;
using Mivatro.Domain;

namespace Mivatro.Windows.KeyboardProtocol
{
    /// <summary>
    /// Because it is a record, two updates with the same values in every member compare equal. The
    /// last four parameters default to false, null, null and 0, so callers can leave them out.
    /// </summary>
    public sealed record KeyboardHelperControlUpdate(
        long HelperInstanceGeneration,
        long EngineEpoch,
        long KeyboardRevision,
        long ControlRevision,
        long ConsumerGeneration,
        Guid ConsumerId,
        long RuntimeRevision,
        bool RuntimeEnabled,
        bool CanAcceptPressToggle,
        bool CanStartPressToggle,
        bool CanFinishPressToggle,
        bool CanStartHold,
        bool CanCancel,
        Guid? ActiveHoldGestureId,
        bool CaptureEnabled,
        bool OnboardingEnabled,
        KeyboardHelperBindingPayload Binding,
        int TriggerMode,
        int Mode,
        Guid? SessionId,
        long? SessionGeneration,
        Guid? ContextId,
        Guid? ControlId,
        long StartingDocumentRevision,
        long StartingKeyboardRevision,
        bool CanDismissOverlay = false,
        Guid? CancellationScopeId = null,
        OverlayDismissTarget? OverlayDismissTarget = null,
        long RuntimePolicyGeneration = 0);
}
