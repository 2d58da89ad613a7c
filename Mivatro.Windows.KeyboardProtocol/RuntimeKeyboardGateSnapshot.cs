using Mivatro.Domain;

namespace Mivatro.Windows.KeyboardProtocol;

/// <param name="ConsumerGeneration">Monotonically identifies the active shortcut registration generation.</param>
/// <param name="RuntimeRevision">Monotonically identifies the voice UI state that produced this gate snapshot.</param>
/// <param name="CanAcceptPressToggle">True when the active consumer may commit a low-level press/release toggle branch without starting the actor-owned slow transcription.</param>
/// <param name="CanStartHold">True when the current voice state may begin recording after hold qualification.</param>
/// <param name="CanCancel">True only while Mivatro owns an abortable pending, recording, or processing segment.</param>
/// <param name="CanDismissOverlay">True when Escape may close the currently displayed overlay content.</param>
/// <param name="ActiveHoldGestureId">The already-owned hold gesture. Its release phases must bypass a new delay.</param>
/// <param name="ConsumerId">Identifies the active shortcut registration so acknowledgements cannot transfer to another.</param>
/// <param name="CanStartPressToggle">True when the preceding voice state allows actor-owned toggle start. Completion is separate because the helper may gather the second activation before the state transition is known.</param>
/// <param name="CanFinishPressToggle">True when Mivatro.Runtime currently owns a toggle session that the next gated press may complete. The keyboard helper never learns this from the toggle itself, so it must remain a separate generation-checked gate; inferring it from a generic recording predicate commits stale sticky input and the final leading-edge activation.</param>
/// <param name="CancellationScopeId">Unique to the Esc-abortable voice segment. A lost acknowledgement clears only the exact owner for this scope, never by predicate.</param>
/// <param name="OverlayDismissTarget">Names the currently rendered dismissible content so the current-state check promotes exactly this generation before writing the shared segment cancellation request.</param>
public sealed record RuntimeKeyboardGateSnapshot(
    long ConsumerGeneration,
    long RuntimeRevision,
    bool CanAcceptPressToggle,
    bool CanStartHold,
    bool CanCancel,
    bool CanDismissOverlay,
    Guid? ActiveHoldGestureId = null,
    Guid ConsumerId = default,
    bool CanStartPressToggle = false,
    bool CanFinishPressToggle = false,
    Guid? CancellationScopeId = null,
    OverlayDismissTarget? OverlayDismissTarget = null)
{
    /// <summary>
    /// Compares every field except the overlay pair, so an overlay change alone still counts as the
    /// same voice state.
    /// </summary>
    public bool HasSameVoiceState(RuntimeKeyboardGateSnapshot other) =>
        this with
        {
            CanDismissOverlay = other.CanDismissOverlay,
            OverlayDismissTarget = other.OverlayDismissTarget,
        } == other;
}
