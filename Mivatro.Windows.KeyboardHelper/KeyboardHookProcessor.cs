/*
 * Decides for each normalized keyboard event from the hook whether to pass or consume it. Normal
 * and onboarding modes route the event through gesture recognition, and capture modes route it
 * through shortcut capture. Results go to the sink as semantic intents, runtime candidates and
 * capture candidates. Physically held keys are tracked apart from owned keys, which are keys whose
 * key-down was consumed, so that their key-ups are consumed too. A cleanup barrier, raised after
 * aborts, failed writes or recognizer requests, sends events down a cleanup-only path until every
 * physical key is released. ApplyControl rebuilds the recognizers when the control snapshot
 * changes in ways that matter, and AdvanceTo drives timeouts that NextDeadline reports.
 */
using System.Threading;
using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;
using Mivatro.Windows.KeyboardProtocol.HelperRuntime;

namespace Mivatro.Windows.KeyboardHelper;

internal sealed class KeyboardHookProcessor
{
    /// <summary>
    /// Keys whose key-down was consumed here, so their key-up is consumed as well. The set is
    /// cleared whenever all physical keys are confirmed released.
    /// </summary>
    private readonly HashSet<KeyboardKey> _ownedKeys = [];
    /// <summary>
    /// Keys currently held according to physical events only; trusted and below-target injected
    /// events never add or remove entries.
    /// </summary>
    private readonly HashSet<KeyboardKey> _physicalDown = [];
    private readonly IKeyboardPlatformEventSink _sink;

    private ShortcutCaptureRecognizer _captureRecognizer = new();
    /// <summary>
    /// Declared volatile because HasCleanupBarrier reads it alongside the Volatile-read key count.
    /// </summary>
    private volatile bool _cleanupBarrier;
    /// <summary>
    /// Copy of _physicalDown.Count, written with Volatile.Write after every change so the two
    /// public flags can read it without touching the HashSet.
    /// </summary>
    private int _physicalKeyCount;
    /// <summary>
    /// ID sent with a StartHoldRecording intent, reused for the matching EndHoldRecording or
    /// CancelHoldRecording so both ends of a hold share one gesture identity.
    /// </summary>
    private Guid? _activeHoldGestureId;
    private KeyboardPlatformControlSnapshot _control;
    private KeyboardGestureRecognizer _gestureRecognizer;
    private IReadOnlySet<KeyboardKey> _bindingKeys;
    /// <summary>
    /// The candidate ID is announced when the recognizer reports a chord ready. It is promoted once
    /// a start intent carrying it is written, and an unpromoted candidate is cancelled when
    /// recognition ends.
    /// </summary>
    private Guid? _runtimeCandidateGestureId;
    private RuntimeKeyboardGestureKind? _runtimeCandidateKind;
    private bool _runtimeCandidatePromoted;
    /// <summary>
    /// Consumer generation whose semantic write failed in Normal mode; while the gate still has
    /// this generation, CreateRecognitionContext returns the suppressed context.
    /// </summary>
    private long? _failedRuntimeGeneration;
    /// <summary>
    /// Session whose write failed; ProcessCapture passes every event for it until ApplyControl
    /// brings a different handle.
    /// </summary>
    private KeyboardSessionHandle? _failedSession;
    /// <summary>
    /// Set only by BeginStopping; once true, every later event takes the cleanup-only path.
    /// </summary>
    private bool _stopping;

    public KeyboardHookProcessor(
        KeyboardPlatformControlSnapshot initialControl,
        IKeyboardPlatformEventSink sink)
    {
        _control = initialControl;
        _sink = sink;
        _gestureRecognizer = new KeyboardGestureRecognizer(initialControl.BindingSet);
        // Key set of the current binding, rebuilt in ApplyControl only when the binding object
        // itself is replaced.
        _bindingKeys = initialControl.BindingSet.Binding.ToKeySet();
    }

    public bool HasPhysicalKeysDown => Volatile.Read(in _physicalKeyCount) != 0;

    /// <summary>
    /// Held keys count as a barrier even while the flag is clear, so callers see true from the
    /// first key-down until the last key-up.
    /// </summary>
    public bool HasCleanupBarrier => _cleanupBarrier || Volatile.Read(in _physicalKeyCount) != 0;

    public void SeedPhysicalBaseline(IEnumerable<KeyboardKey> keys)
    {
        // Keys already held when hooking starts. Duplicates collapse in the set, and any held key
        // raises the barrier. For example, seeding Ctrl and Shift gives a count of 2, and
        // recognition resumes only after both key-ups pass through ProcessCleanupOnly.
        ArgumentNullException.ThrowIfNull(keys);
        foreach (var key in keys)
        {
            _ = _physicalDown.Add(key);
        }

        Volatile.Write(ref _physicalKeyCount, _physicalDown.Count);
        _cleanupBarrier = _physicalDown.Count != 0;
    }

    /// <summary>
    /// Returns null in exactly the states where AdvanceTo does nothing, so no timer is scheduled
    /// for a recognizer that would ignore it.
    /// </summary>
    public TimeSpan? NextDeadline =>
        _stopping || _cleanupBarrier || IsCaptureMode(_control.Mode)
            ? null
            : _gestureRecognizer.NextDeadline;

    public KeyConsumption Process(NormalizedKeyboardEvent keyboardEvent)
    {
        // Trusted app-injected events skip everything, including physical tracking.
        if (keyboardEvent.SourceClassification == KeyboardInputSourceClassification.TrustedAppInjected)
        {
            return KeyConsumption.Pass;
        }

        // Tracking runs before any branching, so the release that empties the set is already
        // counted when the cleanup path checks it.
        TrackPhysicalState(keyboardEvent);
        // While the barrier waits in Normal mode, a fresh physical Escape press that is not yet
        // owned can still cancel or dismiss the overlay. Cancel wins when both are allowed, and
        // owning the key makes the cleanup path consume its key-up.
        if (!_stopping &&
            _cleanupBarrier &&
            _control.Mode == KeyboardInteractionMode.Normal &&
            keyboardEvent.SourceClassification != KeyboardInputSourceClassification.BelowTargetInjected &&
            keyboardEvent.Key.PrimaryVirtualKey is { } escape &&
            escape == VirtualKeys.Escape &&
            keyboardEvent.Transition == KeyboardTransition.KeyDown &&
            !keyboardEvent.IsRepeat &&
            !_ownedKeys.Contains(keyboardEvent.Key))
        {
            var abortContext = CreateRecognitionContext();
            var abortIntent = abortContext switch
            {
                { CanCancel: true } => KeyboardGestureIntent.Cancel,
                { CanDismissOverlay: true } => KeyboardGestureIntent.DismissOverlay,
                _ => (KeyboardGestureIntent?)null
            };
            // When neither intent is allowed, the event falls through to the cleanup path, which
            // passes Escape because it is not owned.
            if (abortIntent is { } confirmedAbortIntent)
            {
                _ = _ownedKeys.Add(keyboardEvent.Key);
                PublishIntent(confirmedAbortIntent, keyboardEvent.ObservedAtMonotonic);
                return KeyConsumption.Consume;
            }
        }

        if (_stopping || _cleanupBarrier)
        {
            return ProcessCleanupOnly(keyboardEvent);
        }

        // Below-target injected events are still recognized and may publish intents, but they are
        // always passed and never recorded as owned.
        if (keyboardEvent.SourceClassification == KeyboardInputSourceClassification.BelowTargetInjected)
        {
            if (IsCaptureMode(_control.Mode))
            {
                return ProcessCapture(keyboardEvent);
            }

            var belowResult = _gestureRecognizer.Process(keyboardEvent, CreateRecognitionContext());
            PublishIntents(belowResult.Intents, keyboardEvent.ObservedAtMonotonic);
            if (belowResult.RequiresPhysicalCleanup)
            {
                EnterCleanupBarrier();
            }

            return KeyConsumption.Pass;
        }

        // In OnboardingTest mode, every Escape transition bypasses the gesture recognizer.
        if (_control.Mode == KeyboardInteractionMode.OnboardingTest &&
            keyboardEvent.Key.PrimaryVirtualKey is { } onboardingEscape &&
            onboardingEscape == VirtualKeys.Escape)
        {
            return ProcessOnboardingTestEscape(keyboardEvent);
        }

        if (IsCaptureMode(_control.Mode))
        {
            return ProcessCapture(keyboardEvent);
        }

        var result = _gestureRecognizer.Process(keyboardEvent, CreateRecognitionContext());
        // The observer receives the current candidate ID, which may be one announced earlier. It
        // gets nothing if the announcement write failed and cleared the ID.
        if (result.CandidateReady is { } ready)
        {
            TryPublishRuntimeCandidate(ready);
            if (_runtimeCandidateGestureId is { } candidateGestureId &&
                _sink as IKeyboardChordObserver is { } observer)
            {
                observer.ObserveChordReady(candidateGestureId, ready.ObservedAtMonotonic);
            }
        }

        // Ownership is recorded before intents are published, so a key consumed here is owned even
        // if a write below fails and raises the barrier.
        TrackOwnership(keyboardEvent, result.Consumption);
        PublishIntents(result.Intents, keyboardEvent.ObservedAtMonotonic);
        if (result.RequiresPhysicalCleanup)
        {
            // A promoted candidate already has a start intent, so only an unpromoted one gets a
            // cancellation event.
            if (!_runtimeCandidatePromoted)
            {
                CancelRuntimeCandidate(keyboardEvent.ObservedAtMonotonic);
            }

            EnterCleanupBarrier();
        }

        // Releasing the last physical key ends the candidate's lifetime. An unpromoted candidate
        // is cancelled, and a promoted one is forgotten without any event.
        if (_physicalDown.Count == 0)
        {
            if (!_runtimeCandidatePromoted)
            {
                CancelRuntimeCandidate(keyboardEvent.ObservedAtMonotonic);
            }

            _runtimeCandidateGestureId = null;
            _runtimeCandidateKind = null;
            _runtimeCandidatePromoted = false;
        }

        return result.Consumption;
    }

    public void AdvanceTo(TimeSpan observedAtMonotonic)
    {
        if (_stopping || IsCaptureMode(_control.Mode))
        {
            return;
        }

        // Timeouts are not advanced during the barrier; recognition restarts only after the full
        // release.
        if (_cleanupBarrier)
        {
            return;
        }

        var result = _gestureRecognizer.AdvanceTo(observedAtMonotonic);
        PublishIntents(result.Intents, observedAtMonotonic);
        if (result.RequiresPhysicalCleanup)
        {
            if (!_runtimeCandidatePromoted)
            {
                CancelRuntimeCandidate(observedAtMonotonic);
            }

            // The flag is set even with no keys held. The next physical event then reaches
            // ProcessCleanupOnly, which clears the flag because the set is empty.
            _cleanupBarrier = true;
        }
    }

    public void ApplyControl(KeyboardPlatformControlSnapshot control, TimeSpan observedAtMonotonic)
    {
        // Reference comparison: an equal binding in a new object still rebuilds the key set.
        if (!ReferenceEquals(control.BindingSet.Binding, _control.BindingSet.Binding))
        {
            _bindingKeys = control.BindingSet.Binding.ToKeySet();
        }
        // A change to revision, mode, session or consumer generation aborts recognition. The new
        // snapshot is passed along so intents emitted by the abort carry its epoch and revision.
        // The abort still chooses the recognizer by the old mode, because _control is replaced
        // only at the end.
        if (control.BindingSet.KeyboardRevision != _control.BindingSet.KeyboardRevision ||
            control.Mode != _control.Mode ||
            control.SessionHandle != _control.SessionHandle ||
            control.RuntimeGate?.ConsumerGeneration != _control.RuntimeGate?.ConsumerGeneration)
        {
            AbortCurrentRecognition(observedAtMonotonic, control);
            _gestureRecognizer = new KeyboardGestureRecognizer(control.BindingSet);
            _captureRecognizer = new ShortcutCaptureRecognizer();
            // Keys held across the change would otherwise look like a half-finished chord to the
            // fresh recognizer.
            _cleanupBarrier = _physicalDown.Count != 0;
        }

        // A failed output can be retried only after a control/session change.
        if (control.RuntimeGate?.ConsumerGeneration != _control.RuntimeGate?.ConsumerGeneration)
        {
            _failedRuntimeGeneration = null;
        }
        if (control.SessionHandle != _control.SessionHandle)
        {
            _failedSession = null;
        }

        // Assigned last: every step above compares against, or publishes under, the previous
        // snapshot.
        _control = control;
    }

    public void BeginStopping(TimeSpan observedAtMonotonic)
    {
        _stopping = true;
        AbortCurrentRecognition(observedAtMonotonic);
        // The barrier stays up until keys are released, and _stopping keeps every later event on
        // the cleanup path.
        _cleanupBarrier = _physicalDown.Count != 0;
    }

    /// <summary>
    /// Drops in-progress recognition state and requires a physical all-clear before ordinary
    /// recognition can resume.
    /// </summary>
    public void AbortForUncertainState(TimeSpan observedAtMonotonic)
    {
        AbortCurrentRecognition(observedAtMonotonic);
        // With no keys held, nothing else changes here; the recognizers' own abort has already
        // reset them.
        _cleanupBarrier = _physicalDown.Count != 0;
    }

    private KeyConsumption ProcessCapture(NormalizedKeyboardEvent keyboardEvent)
    {
        // Without a session, or for the session whose write failed, capture is inert and every
        // event passes.
        if (_control.SessionHandle is { } sessionHandle &&
            sessionHandle != _failedSession)
        {
            if (keyboardEvent.SourceClassification == KeyboardInputSourceClassification.BelowTargetInjected)
            {
                var belowCaptureResult = _captureRecognizer.Process(keyboardEvent);
                if (belowCaptureResult.RequiresPhysicalCleanup)
                {
                    EnterCleanupBarrier();
                }

                // Consistent with Normal mode: a below-target injected event must never
                // be handed the tap consume return code, even when the capture contract
                // says the physical event should be consumed.
                return KeyConsumption.Pass;
            }

            // Escape never reaches the capture recognizer; it cancels capture instead.
            if (keyboardEvent.Key.PrimaryVirtualKey is { } captureEscape &&
                captureEscape == VirtualKeys.Escape)
            {
                return ProcessCaptureEscape(keyboardEvent);
            }

            var captureResult = _captureRecognizer.Process(keyboardEvent);
            TrackOwnership(keyboardEvent, captureResult.Consumption);

            // Cleanup counts as complete only if the recognizer needs none and no key is held, as
            // when a candidate completes on the key-up of the last key.
            if (captureResult.CompletedCandidate is { } candidate)
            {
                var candidateEvent = new KeyboardCaptureCandidateEvent(
                    sessionHandle,
                    candidate,
                    PhysicalCleanupComplete: !captureResult.RequiresPhysicalCleanup &&
                                          _physicalDown.Count == 0,
                    ObservedAtMonotonic: keyboardEvent.ObservedAtMonotonic);
                // After a failed write, later events for this session pass untouched, and the
                // barrier is raised while keys are held.
                if (!_sink.TryWriteCaptureCandidate(ref candidateEvent))
                {
                    _failedSession = sessionHandle;
                    _cleanupBarrier = _physicalDown.Count != 0;
                }
            }

            if (captureResult.RequiresPhysicalCleanup)
            {
                EnterCleanupBarrier();
            }

            return captureResult.Consumption;
        }

        return KeyConsumption.Pass;
    }

    private KeyConsumption ProcessCaptureEscape(NormalizedKeyboardEvent keyboardEvent)
    {
        // Both Escape handlers share this shape: key-ups are consumed only when the press was
        // owned, and repeats or owned presses are consumed without further effect.
        var escapeWasOwned = _ownedKeys.Contains(keyboardEvent.Key);
        if (keyboardEvent.Transition == KeyboardTransition.KeyUp)
        {
            _ = _ownedKeys.Remove(keyboardEvent.Key);
            return escapeWasOwned ? KeyConsumption.Consume : KeyConsumption.Pass;
        }

        if (keyboardEvent.IsRepeat || escapeWasOwned)
        {
            return KeyConsumption.Consume;
        }

        // The Escape key-down was just added to _physicalDown, so the count is at least one and
        // the barrier is raised. Its key-up then goes through ProcessCleanupOnly, which consumes
        // it because it is owned.
        _captureRecognizer.AbortForUncertainState(keyboardEvent.ObservedAtMonotonic);
        _ = _ownedKeys.Add(keyboardEvent.Key);
        PublishIntent(KeyboardGestureIntent.Cancel, keyboardEvent.ObservedAtMonotonic);
        _cleanupBarrier = _physicalDown.Count != 0;
        return KeyConsumption.Consume;
    }

    private KeyConsumption ProcessOnboardingTestEscape(NormalizedKeyboardEvent keyboardEvent)
    {
        var escapeWasOwned = _ownedKeys.Contains(keyboardEvent.Key);
        if (keyboardEvent.Transition == KeyboardTransition.KeyUp)
        {
            _ = _ownedKeys.Remove(keyboardEvent.Key);
            return escapeWasOwned ? KeyConsumption.Consume : KeyConsumption.Pass;
        }

        if (keyboardEvent.IsRepeat || escapeWasOwned)
        {
            return KeyConsumption.Consume;
        }

        // An unrelated chord may already be confirmed and waiting for its release/timeout. An
        // onboarding Escape focused on the overlay is its own UI cancellation, so clear that
        // dormant chord without creating a second in-app Cancel intent.
        _gestureRecognizer.AbortForUncertainState(keyboardEvent.ObservedAtMonotonic);
        // The candidate's chord was just aborted, so an unpromoted candidate is withdrawn.
        if (!_runtimeCandidatePromoted)
        {
            CancelRuntimeCandidate(keyboardEvent.ObservedAtMonotonic);
        }

        _ = _ownedKeys.Add(keyboardEvent.Key);
        PublishIntent(KeyboardGestureIntent.Cancel, keyboardEvent.ObservedAtMonotonic);
        _cleanupBarrier = _physicalDown.Count != 0;
        return KeyConsumption.Consume;
    }

    private KeyConsumption ProcessCleanupOnly(NormalizedKeyboardEvent keyboardEvent)
    {
        // Below-target injected events cannot end the barrier, because they never change
        // _physicalDown.
        if (keyboardEvent.SourceClassification == KeyboardInputSourceClassification.BelowTargetInjected)
        {
            return KeyConsumption.Pass;
        }

        // Ownership is read before removal so the releasing key-up of an owned key is still
        // consumed. For example, after Ctrl+Space is consumed, releasing Space is consumed;
        // releasing Ctrl empties the set, clears the barrier, and is consumed too.
        var down = _ownedKeys.Contains(keyboardEvent.Key);
        if (keyboardEvent.Transition == KeyboardTransition.KeyUp)
        {
            _ = _ownedKeys.Remove(keyboardEvent.Key);
        }

        if (_physicalDown.Count == 0)
        {
            if (!_runtimeCandidatePromoted)
            {
                CancelRuntimeCandidate(keyboardEvent.ObservedAtMonotonic);
            }

            _runtimeCandidateGestureId = null;
            _runtimeCandidateKind = null;
            _runtimeCandidatePromoted = false;
            _cleanupBarrier = false;
            _ownedKeys.Clear();
            // Both recognizers are told about the full release, because either may have been
            // active before the barrier.
            _gestureRecognizer.ConfirmAllKeysReleased();
            _captureRecognizer.ConfirmAllKeysReleased();
        }

        return down ? KeyConsumption.Consume : KeyConsumption.Pass;
    }

    /// <summary>
    /// eventControl only changes how gesture intents are stamped. A capture abort publishes
    /// nothing.
    /// </summary>
    private void AbortCurrentRecognition(
        TimeSpan observedAtMonotonic,
        KeyboardPlatformControlSnapshot? eventControl = null)
    {
        if (!_runtimeCandidatePromoted)
        {
            CancelRuntimeCandidate(observedAtMonotonic);
        }

        // The mode here is that of the current snapshot, which during ApplyControl is still the
        // old one.
        if (IsCaptureMode(_control.Mode))
        {
            _captureRecognizer.AbortForUncertainState(observedAtMonotonic);
            return;
        }

        var result = _gestureRecognizer.AbortForUncertainState(observedAtMonotonic);
        PublishIntents(result.Intents, observedAtMonotonic, eventControl);
    }

    private KeyboardRecognitionContext CreateRecognitionContext()
    {
        // Onboarding takes gate permissions directly and ignores _failedRuntimeGeneration. With no
        // gate, every permission is false while the mode stays OnboardingTest.
        if (_control.Mode == KeyboardInteractionMode.OnboardingTest)
        {
            var gate = _control.RuntimeGate;
            return new KeyboardRecognitionContext(
                KeyboardRecognitionMode.OnboardingTest,
                gate?.CanAcceptPressToggle ?? false,
                gate?.CanStartHold ?? false,
                gate?.CanCancel ?? false,
                gate?.CanDismissOverlay ?? false);
        }
        if ((_control.Mode == KeyboardInteractionMode.Normal ||
                _control.Mode == KeyboardInteractionMode.OnboardingTest) &&
            _control.RuntimeGate is { } runtimeGate &&
            _failedRuntimeGeneration != runtimeGate.ConsumerGeneration)
        {
            return new KeyboardRecognitionContext(
                KeyboardRecognitionMode.Normal,
                runtimeGate.CanAcceptPressToggle,
                runtimeGate.CanStartHold,
                runtimeGate.CanCancel,
                runtimeGate.CanDismissOverlay);
        }

        // Reached in capture modes, with no gate, or after a failed write for the gate's current
        // generation; nothing can start, cancel or dismiss.
        return new KeyboardRecognitionContext(KeyboardRecognitionMode.Suppressed, false, false, false, false);
    }

    private void PublishIntents(
        KeyboardGestureIntents intents,
        TimeSpan observedAtMonotonic,
        KeyboardPlatformControlSnapshot? eventControl = null)
    {
        // The loop stops at the first failed write; the remaining intents are dropped, since the
        // failure has already raised the barrier.
        for (var index = 0; index < intents.Count; index++)
        {
            if (!PublishIntent(intents[index], observedAtMonotonic, eventControl))
            {
                break;
            }
        }
    }

    private bool PublishIntent(
        KeyboardGestureIntent intent,
        TimeSpan observedAtMonotonic,
        KeyboardPlatformControlSnapshot? eventControl = null)
    {
        var observedControl = eventControl ?? _control;
        // Cancelling forgets the active hold, so a later hold-end intent gets a fresh ID.
        if (intent is KeyboardGestureIntent.Cancel or KeyboardGestureIntent.DismissOverlay)
        {
            _activeHoldGestureId = null;
        }
        // 启动类意图沿用候选 ID，不能再分配第二套手势身份。
        var isCandidateProjection = false;
        Guid? gestureId;
        if (intent is KeyboardGestureIntent.EndHoldRecording or KeyboardGestureIntent.CancelHoldRecording &&
            _activeHoldGestureId is { } holdGestureId)
        {
            gestureId = holdGestureId;
            _activeHoldGestureId = null;
        }
        else if (intent is KeyboardGestureIntent.StartRecording or KeyboardGestureIntent.StartHoldRecording &&
                 _runtimeCandidateGestureId is { } candidateGestureId)
        {
            gestureId = candidateGestureId;
            isCandidateProjection = true;
        }
        else
        {
            gestureId = Guid.NewGuid();
        }
        if (intent is KeyboardGestureIntent.StartRecording or KeyboardGestureIntent.StartHoldRecording)
        {
            isCandidateProjection = true;
        }
        // Epoch and revision come from the snapshot the event belongs to, but the session
        // generation always comes from the current control.
        var semanticEvent = new KeyboardSemanticEvent(
            observedControl.EngineEpoch,
            observedControl.BindingSet.KeyboardRevision,
            _control.SessionHandle?.SessionGeneration,
            gestureId.Value,
            intent,
            observedAtMonotonic)
        {
            ObservedControl = observedControl
        };
        if (_sink.TryWriteSemanticEvent(ref semanticEvent))
        {
            // Once a start intent is written, the candidate is promoted and will never receive a
            // cancellation. A hold start also becomes the active hold.
            if (isCandidateProjection)
            {
                _runtimeCandidatePromoted = true;
                if (intent == KeyboardGestureIntent.StartHoldRecording)
                {
                    _activeHoldGestureId = gestureId.Value;
                }
            }

            return true;
        }

        // A start intent that fails to write withdraws its candidate. Promoted is reset first so
        // CancelRuntimeCandidate does not return early.
        if (isCandidateProjection)
        {
            _runtimeCandidatePromoted = false;
            CancelRuntimeCandidate(observedAtMonotonic);
        }

        // In Normal mode, the failure suppresses recognition for this consumer generation. In
        // other modes it marks the session, which blocks capture in ProcessCapture.
        if (_control.Mode == KeyboardInteractionMode.Normal)
        {
            _failedRuntimeGeneration = _control.RuntimeGate?.ConsumerGeneration;
        }
        else
        {
            _failedSession = _control.SessionHandle;
        }

        _cleanupBarrier = _physicalDown.Count != 0;
        return false;
    }

    private void TryPublishRuntimeCandidate(KeyboardGestureCandidateReady ready)
    {
        // Only one candidate is outstanding at a time; a chord that becomes ready while one exists
        // is not announced again.
        if ((_control.Mode == KeyboardInteractionMode.Normal ||
                _control.Mode == KeyboardInteractionMode.OnboardingTest) &&
            _runtimeCandidateGestureId is null &&
            _control.RuntimeGate is { } gate)
        {
            RuntimeKeyboardGestureKind? kind = null;
            // Press-toggle candidates check CanStartPressToggle, whereas the recognition context
            // uses CanAcceptPressToggle. If the gate allows neither matching trigger, nothing is
            // published.
            if (ready.TriggerMode == VoiceShortcutTriggerMode.PressToggle &&
                gate.CanStartPressToggle)
            {
                kind = RuntimeKeyboardGestureKind.PressToggle;
            }
            else if (ready.TriggerMode == VoiceShortcutTriggerMode.PressHold && gate.CanStartHold)
            {
                kind = RuntimeKeyboardGestureKind.PressHold;
            }

            if (kind is not { } gestureKind)
            {
                return;
            }

            var gestureId = Guid.NewGuid();
            var runtimeEvent = new KeyboardRuntimeCandidateEvent(
                _control.EngineEpoch,
                _control.BindingSet.KeyboardRevision,
                _control.ControlRevision,
                gate.ConsumerId,
                gate.ConsumerGeneration,
                gate.RuntimeRevision,
                _control.HelperInstanceGeneration,
                gestureId,
                gestureKind,
                ready.ObservedAtMonotonic,
                Cancelled: false);
            _runtimeCandidateGestureId = gestureId;
            _runtimeCandidateKind = gestureKind;
            _runtimeCandidatePromoted = false;
            // A failed candidate publish clears this helper-local ID so that a later start
            // intent does not reuse it.
            if (!_sink.TryWriteRuntimeCandidate(ref runtimeEvent))
            {
                _runtimeCandidateGestureId = null;
                _runtimeCandidateKind = null;
                _runtimeCandidatePromoted = false;
            }
        }
    }

    private void CancelRuntimeCandidate(TimeSpan observedAtMonotonic)
    {
        // Nothing happens with no candidate, a promoted one, or no gate; in the last case the
        // candidate fields stay as they are.
        if (_runtimeCandidateGestureId is not { } gestureId ||
            _runtimeCandidatePromoted ||
            _control.RuntimeGate is not { } gate)
        {
            return;
        }

        var runtimeEvent = new KeyboardRuntimeCandidateEvent(
            _control.EngineEpoch,
            _control.BindingSet.KeyboardRevision,
            _control.ControlRevision,
            gate.ConsumerId,
            gate.ConsumerGeneration,
            gate.RuntimeRevision,
            _control.HelperInstanceGeneration,
            gestureId,
            _runtimeCandidateKind.GetValueOrDefault(),
            observedAtMonotonic,
            Cancelled: true);
        // The write result is ignored, and local candidate state is cleared either way.
        _ = _sink.TryWriteRuntimeCandidate(ref runtimeEvent);
        _runtimeCandidateGestureId = null;
        _runtimeCandidateKind = null;
        _runtimeCandidatePromoted = false;
    }

    private void TrackPhysicalState(NormalizedKeyboardEvent keyboardEvent)
    {
        if (keyboardEvent.SourceClassification is KeyboardInputSourceClassification.TrustedAppInjected
            or KeyboardInputSourceClassification.BelowTargetInjected)
        {
            return;
        }

        // Any transition other than KeyDown counts as a release. Sets ignore a repeated down or
        // the release of an unknown key.
        if (keyboardEvent.Transition == KeyboardTransition.KeyDown)
        {
            _ = _physicalDown.Add(keyboardEvent.Key);
        }
        else
        {
            _ = _physicalDown.Remove(keyboardEvent.Key);
        }

        Volatile.Write(ref _physicalKeyCount, _physicalDown.Count);
    }

    private void TrackOwnership(NormalizedKeyboardEvent keyboardEvent, KeyConsumption consumption)
    {
        // Only a consumed key-down grants ownership; every key-up drops it, whatever its
        // consumption.
        if (consumption == KeyConsumption.Consume && keyboardEvent.Transition == KeyboardTransition.KeyDown)
        {
            _ = _ownedKeys.Add(keyboardEvent.Key);
        }
        else if (keyboardEvent.Transition == KeyboardTransition.KeyUp)
        {
            _ = _ownedKeys.Remove(keyboardEvent.Key);
        }
    }

    private static bool IsCaptureMode(KeyboardInteractionMode mode) =>
        mode is KeyboardInteractionMode.ModifierCapture or KeyboardInteractionMode.ShortcutCapture;

    private void EnterCleanupBarrier()
    {
        // If keys are held, the barrier waits for their release. Otherwise the full release is
        // applied at once, with the same resets ProcessCleanupOnly performs.
        if (_physicalDown.Count != 0)
        {
            _cleanupBarrier = true;
            return;
        }

        _cleanupBarrier = false;
        _ownedKeys.Clear();
        _gestureRecognizer.ConfirmAllKeysReleased();
        _captureRecognizer.ConfirmAllKeysReleased();
    }

    private bool IsBindingKey(KeyboardKey key) =>
        key.IsValid && (_physicalDown.Contains(key) || _bindingKeys.Contains(key));
}
