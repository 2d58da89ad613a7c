/*
 * Reduces a stream of keyboard observations into gesture intents (press toggle, hold start, finish
 * or abort, cancel, dismiss overlay) and decides for each key event whether it is consumed or
 * passed through. Process handles each key event. AdvanceTo lets the caller apply elapsed time,
 * ideally at NextDeadline. ReconcilePhysicalState, AbortForUncertainState and
 * ConfirmAllKeysReleased bring the tracked state back in line with the outside world. All calls
 * share one set of held keys, one set of consumed keys, candidate flags and the context that was
 * frozen when a candidate began. Every timed call must pass a non-decreasing timestamp. Once a
 * gesture is invalidated, a cleanup barrier ignores new gestures until every key is released.
 */
namespace Mivatro.Domain.Keyboard;

/// <summary>
/// Reduces already-normalized keyboard key events. The reducer neither starts
/// timers nor consults wall-clock time; callers supply monotonic observations.
/// </summary>
public sealed class KeyboardGestureRecognizer
{
    /// <summary>
    /// The exact binding must stay fully down this long, counted from _bindingCompletedAt, before
    /// HoldStarted is emitted.
    /// </summary>
    public static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// In press-toggle mode with CanAcceptPressToggle, the keys must all be released within this
    /// window after the binding went down. For example, reaching the binding at 1.000s and
    /// advancing to 1.350s invalidates the gesture instead of toggling.
    /// </summary>
    private static readonly TimeSpan PressConfirmationWindow = TimeSpan.FromMilliseconds(350);

    private readonly ShortcutBindingSet _bindingSet;
    /// <summary>
    /// Computed once from the binding; every subset and equality test below compares against it.
    /// </summary>
    private readonly IReadOnlySet<KeyboardKey> _bindingKeys;

    /// <summary>
    /// Keys currently believed held. Add returning false is how a second down of a held key is
    /// detected.
    /// </summary>
    private readonly HashSet<KeyboardKey> _physicalDown = [];
    /// <summary>
    /// Keys whose down was swallowed. Each one's matching up is swallowed too, and the entry is
    /// removed on that up.
    /// </summary>
    private readonly HashSet<KeyboardKey> _consumedKeys = [];

    /// <summary>
    /// Set by EnsureMonotonic before any other work, so EvaluateDown reads it as the current
    /// event's time.
    /// </summary>
    private TimeSpan? _lastObservedAt;
    private TimeSpan? _pressReachedAt;
    private TimeSpan? _bindingCompletedAt;
    private bool _candidateActive;
    private bool _candidateReadyAnnounced;
    /// <summary>
    /// Pending announcement that CreateResult hands out once and then clears.
    /// </summary>
    private KeyboardGestureCandidateReady? _candidateReady;
    private bool _pressReached;
    private bool _holdStarted;
    private bool _invalid;
    /// <summary>
    /// Set together with _invalid on every invalidating path, and cleared only by ResetGestureState
    /// once no keys are held.
    /// </summary>
    private bool _cleanupBarrier;
    /// <summary>
    /// Captured at the candidate's first down. Later keys of the same gesture are judged against
    /// it, not against the current context.
    /// </summary>
    private KeyboardRecognitionContext _frozenContext;

    public KeyboardGestureRecognizer(ShortcutBindingSet bindingSet)
    {
        ArgumentNullException.ThrowIfNull(bindingSet);
        _bindingSet = bindingSet;
        _bindingKeys = bindingSet.Binding.ToKeySet();
    }

    /// <summary>True while a gesture, stale candidate, or cancel barrier requires physical cleanup.</summary>
    public bool RequiresPhysicalCleanup => _cleanupBarrier;
    public int PhysicalKeyCount => _physicalDown.Count;

    /// <summary>Earliest monotonic time at which an elapsed-time transition can be observed.</summary>
    public TimeSpan? NextDeadline
    {
        get
        {
            if (_invalid || _holdStarted || !_candidateActive) return null;

            // The press deadline wins over the hold deadline. It only applies when
            // CanAcceptPressToggle is set, so onboarding without that flag gets no confirmation
            // window.
            if (CanActivateConfiguredPress(_frozenContext) &&
                _frozenContext.CanAcceptPressToggle &&
                _pressReachedAt is { } pressReachedAt)
            {
                return pressReachedAt + PressConfirmationWindow;
            }

            if (_bindingCompletedAt is { } bindingCompletedAt &&
                CanStartConfiguredHold(_frozenContext))
            {
                return bindingCompletedAt + HoldThreshold;
            }

            return null;
        }
    }

    public GestureProcessingResult Process(
        NormalizedKeyboardEvent keyboardEvent,
        KeyboardRecognitionContext context)
    {
        // Throws before any state changes if time moves backwards.
        EnsureMonotonic(keyboardEvent.ObservedAtMonotonic);

        var intents = new IntentBuffer();
        // Elapsed-time transitions are applied before the event itself. With the binding completed
        // at 0ms and an event at 300ms, HoldStarted lands in this same result.
        AdvanceCore(keyboardEvent.ObservedAtMonotonic, ref intents);

        if (!keyboardEvent.Key.IsValid)
        {
            InvalidateActiveGesture(ref intents);
            return CreateResult(intents, KeyConsumption.PassThrough);
        }

        if (keyboardEvent.SourceClassification == KeyboardInputSourceClassification.SelfInjected)
        {
            // Preserve any local state rather than allowing stray synthetic
            // input to create or confirm a gesture.
            return CreateResult(intents, KeyConsumption.PassThrough);
        }

        if (keyboardEvent.SourceClassification ==
            KeyboardInputSourceClassification.InjectedLowerIntegrity)
        {
            InvalidateActiveGesture(ref intents);
            return CreateResult(intents, KeyConsumption.PassThrough);
        }

        var key = keyboardEvent.Key;
        // Read before ProcessKeyUp removes the key, so the up of a consumed down is still
        // consumed.
        var alreadyConsumed = _consumedKeys.Contains(key);

        if (keyboardEvent.Transition == KeyboardTransition.Up)
        {
            ProcessKeyUp(key, ref intents);
            return CreateResult(
                intents,
                alreadyConsumed ? KeyConsumption.Consume : KeyConsumption.PassThrough);
        }

        // Repeats and duplicate downs change no state. Their consumption mirrors whatever happened
        // to the first down.
        if (keyboardEvent.IsRepeat || !_physicalDown.Add(key))
        {
            return CreateResult(
                intents,
                _consumedKeys.Contains(key) ? KeyConsumption.Consume : KeyConsumption.PassThrough);
        }

        // Escape is checked before the barrier so it can cancel or dismiss even while cleanup is
        // pending.
        if (IsEscape(key))
        {
            ProcessEscapeDown(context, ref intents);
            return CreateResult(
                intents,
                _consumedKeys.Contains(key) ? KeyConsumption.Consume : KeyConsumption.PassThrough);
        }

        // Under the barrier, new downs are tracked in _physicalDown but never evaluated, so no
        // gesture can start until every key is up.
        if (_cleanupBarrier)
        {
            return CreateResult(
                intents,
                _consumedKeys.Contains(key) ? KeyConsumption.Consume : KeyConsumption.PassThrough);
        }

        if (!CanRecognize(context))
        {
            // In runtime mode a locally unavailable single-key binding is
            // swallowed rather than typed into the focused app.
            if (context.Mode == KeyboardRecognitionMode.Runtime &&
                IsUnavailableSingleKeyBinding(context, key))
            {
                // Remembered as consumed so the matching key-up is swallowed as well.
                _consumedKeys.Add(key);
                return CreateResult(intents, KeyConsumption.Consume);
            }

            return CreateResult(intents, KeyConsumption.PassThrough);
        }

        // The context is frozen only on the first recognizable down of a candidate.
        if (!_candidateActive)
        {
            _candidateActive = true;
            _frozenContext = context;
        }

        EvaluateDown(key, ref intents);

        return CreateResult(
            intents,
            _consumedKeys.Contains(key) ? KeyConsumption.Consume : KeyConsumption.PassThrough);
    }

    /// <summary>
    /// Only applies time. It never consumes a key, and it emits at most HoldStarted.
    /// </summary>
    public GestureProcessingResult AdvanceTo(TimeSpan observedAtMonotonic)
    {
        EnsureMonotonic(observedAtMonotonic);
        var intents = new IntentBuffer();
        AdvanceCore(observedAtMonotonic, ref intents);
        return CreateResult(intents, KeyConsumption.PassThrough);
    }

    /// <summary>
    /// Unlike InvalidateActiveGesture, this sets the barrier even when nothing is held. A later
    /// down and up, an empty reconcile, or ConfirmAllKeysReleased lifts it.
    /// </summary>
    public GestureProcessingResult AbortForUncertainState(TimeSpan observedAtMonotonic)
    {
        EnsureMonotonic(observedAtMonotonic);
        var intents = new IntentBuffer();
        InvalidateActiveGesture(ref intents);
        _invalid = true;
        _cleanupBarrier = true;
        return CreateResult(intents, KeyConsumption.PassThrough);
    }

    /// <summary>
    /// Merges an authoritative keyboard-state snapshot without synthesizing key-up
    /// events.
    /// </summary>
    public GestureProcessingResult ReconcilePhysicalState(
        IEnumerable<KeyboardKey> keys,
        TimeSpan observedAtMonotonic)
    {
        ArgumentNullException.ThrowIfNull(keys);
        EnsureMonotonic(observedAtMonotonic);

        var intents = new IntentBuffer();

        // The held set is rebuilt entirely from the snapshot, and invalid keys are dropped.
        _physicalDown.Clear();
        foreach (var key in keys)
        {
            if (key.IsValid)
            {
                _physicalDown.Add(key);
            }
        }

        // Once the binding is incomplete, the hold timer is cleared so that completing the binding
        // again restarts the threshold.
        if (!_holdStarted && !_bindingKeys.IsSubsetOf(_physicalDown))
        {
            _bindingCompletedAt = null;
        }

        // A started hold ends only when no binding key remains down.
        if (_holdStarted && !ContainsAny(_bindingKeys, _physicalDown))
        {
            intents.Add(KeyboardGestureIntent.HoldFinished);
            _holdStarted = false;
        }

        // An empty snapshot resets everything, including the barrier, without emitting
        // PressToggleActivated.
        if (_physicalDown.Count == 0)
        {
            ResetGestureState();
        }

        return CreateResult(intents, KeyConsumption.PassThrough);
    }

    /// <summary>
    /// Takes no timestamp and emits nothing. A started hold is dropped without HoldFinished.
    /// </summary>
    public void ConfirmAllKeysReleased()
    {
        _physicalDown.Clear();
        ResetGestureState();
    }

    private static bool IsEscape(KeyboardKey key) => key.PrimaryVirtualKey == VirtualKeys.Escape;

    /// <summary>
    /// Onboarding always recognizes, runtime depends on the trigger mode's flag, and every other
    /// mode never recognizes.
    /// </summary>
    private bool CanRecognize(KeyboardRecognitionContext context)
    {
        return context.Mode switch
        {
            KeyboardRecognitionMode.Runtime => CanActivateConfiguredShortcut(context),
            KeyboardRecognitionMode.OnboardingTest => true,
            _ => false
        };
    }

    private bool CanActivateConfiguredShortcut(KeyboardRecognitionContext context)
    {
        return _bindingSet.TriggerMode switch
        {
            VoiceShortcutTriggerMode.PressToggle => context.CanAcceptPressToggle,
            VoiceShortcutTriggerMode.HoldToTalk => context.CanStartHold,
            _ => false
        };
    }

    /// <summary>
    /// Onboarding bypasses CanAcceptPressToggle here, but the press deadline still requires that
    /// flag.
    /// </summary>
    private bool CanActivateConfiguredPress(KeyboardRecognitionContext context)
    {
        return _bindingSet.TriggerMode == VoiceShortcutTriggerMode.PressToggle &&
               (context.Mode == KeyboardRecognitionMode.OnboardingTest ||
                context.CanAcceptPressToggle);
    }

    private bool CanStartConfiguredHold(KeyboardRecognitionContext context)
    {
        return _bindingSet.TriggerMode == VoiceShortcutTriggerMode.HoldToTalk &&
               (context.Mode == KeyboardRecognitionMode.OnboardingTest || context.CanStartHold);
    }

    /// <summary>
    /// True only when the binding is exactly this one key and the runtime context refuses it.
    /// </summary>
    private bool IsUnavailableSingleKeyBinding(KeyboardRecognitionContext context, KeyboardKey key)
    {
        return !CanActivateConfiguredShortcut(context) &&
               _bindingKeys.Count == 1 &&
               _bindingKeys.Contains(key);
    }

    /// <summary>
    /// The decisive key is the key just pressed. Its position in the press order decides validity.
    /// </summary>
    private void EvaluateDown(KeyboardKey decisiveKey, ref IntentBuffer intents)
    {
        var canPress = CanActivateConfiguredPress(_frozenContext);
        var canHold = CanStartConfiguredHold(_frozenContext);

        // Any held key outside the binding invalidates. With a Ctrl+Space binding, pressing Ctrl
        // then Shift fails here.
        if ((!canPress && !canHold) || !_physicalDown.IsSubsetOf(_bindingKeys))
        {
            InvalidateActiveGesture(ref intents);
            return;
        }

        var exactBindingIsDown = _physicalDown.SetEquals(_bindingKeys);
        var pressBindingIsDown = canPress && exactBindingIsDown;
        var holdBindingIsDown = canHold && exactBindingIsDown;

        // A primary pressed before the binding is complete invalidates. With Ctrl+Space, pressing
        // Space first leaves {Space}, which is a subset but not an equal set.
        if (decisiveKey.IsPrimary && !exactBindingIsDown)
        {
            // Never fire merely because a primary key is down while unrelated
            // modifiers or pressed primaries remain.
            InvalidateActiveGesture(ref intents);
            return;
        }

        if (exactBindingIsDown)
        {
            // When the binding has a primary, it must be the key that completes the binding.
            // Modifier-only bindings may be completed by any of their modifiers.
            if (_bindingSet.Binding.PrimaryVirtualKey is not null && !decisiveKey.IsPrimary)
            {
                InvalidateActiveGesture(ref intents);
                return;
            }
        }

        // Consuming the triggering primary prevents the text it would insert.
        if (decisiveKey.IsPrimary && (pressBindingIsDown || holdBindingIsDown))
        {
            _consumedKeys.Add(decisiveKey);
        }

        // Announced at most once per candidate. _lastObservedAt is non-null because
        // EnsureMonotonic has just set it.
        if (!_invalid &&
            !_candidateReadyAnnounced &&
            (pressBindingIsDown || holdBindingIsDown))
        {
            _candidateReadyAnnounced = true;
            _candidateReady = new KeyboardGestureCandidateReady(
                _bindingSet.TriggerMode,
                _lastObservedAt!.Value);
        }

        if (pressBindingIsDown)
        {
            _pressReached = true;
            _pressReachedAt = _lastObservedAt;
        }

        if (holdBindingIsDown)
        {
            // The ??= keeps the first completion time, so the hold threshold is not restarted by
            // later downs.
            _bindingCompletedAt ??= _lastObservedAt;
        }
    }

    private void ProcessKeyUp(KeyboardKey key, ref IntentBuffer intents)
    {
        // An up for a key not tracked as held is ignored entirely.
        if (!_physicalDown.Remove(key))
        {
            return;
        }

        _consumedKeys.Remove(key);

        if (!_holdStarted && !_bindingKeys.IsSubsetOf(_physicalDown))
        {
            _bindingCompletedAt = null;
        }

        // While invalid, the only effect of ups is the reset once the last key is released. No
        // intents are emitted.
        if (_cleanupBarrier || _invalid)
        {
            if (_physicalDown.Count == 0)
            {
                ResetGestureState();
            }

            return;
        }

        if (!_candidateActive)
        {
            return;
        }

        if (_holdStarted && !ContainsAny(_bindingKeys, _physicalDown))
        {
            intents.Add(KeyboardGestureIntent.HoldFinished);
            _holdStarted = false;
        }

        // A press toggle can only fire on the release of the last held key.
        if (_physicalDown.Count != 0)
        {
            return;
        }

        // For example, binding down at 0ms and everything released at 200ms stays under 350ms, so
        // PressToggleActivated is emitted.
        if (!_holdStarted &&
            !intents.Contains(KeyboardGestureIntent.HoldFinished) &&
            _pressReached &&
            CanActivateConfiguredPress(_frozenContext))
        {
            intents.Add(KeyboardGestureIntent.PressToggleActivated);
        }

        ResetGestureState();
    }

    private void ProcessEscapeDown(KeyboardRecognitionContext context, ref IntentBuffer intents)
    {
        // In runtime, cancel takes priority over dismissing the overlay. Runtime with neither flag
        // yields no intent, and the Escape then passes through.
        var escapeIntent = context.Mode switch
        {
            KeyboardRecognitionMode.Runtime when context.CanCancel =>
                (KeyboardGestureIntent?)KeyboardGestureIntent.CancelRequested,
            KeyboardRecognitionMode.Runtime when context.CanDismissOverlay =>
                KeyboardGestureIntent.DismissOverlayRequested,
            KeyboardRecognitionMode.OnboardingTest or
            KeyboardRecognitionMode.Blocked or
            KeyboardRecognitionMode.Suspended =>
                KeyboardGestureIntent.CancelRequested,
            _ => null
        };

        // HoldAborted is emitted only when Escape yields no intent. Otherwise the cancel or
        // dismiss intent stands in its place.
        InvalidateActiveGesture(ref intents, emitHoldAbort: escapeIntent is null);

        if (escapeIntent is { } intent)
        {
            intents.Add(intent);
            // Marking Escape consumed also swallows its key-up.
            _consumedKeys.Add(KeyboardKey.FromPrimary(VirtualKeys.Escape));
        }
        else if (_candidateActive)
        {
            // This Escape may have gone to the focused app; do not let key-up
            // later create a normal voice toggle.
            _invalid = true;
            _cleanupBarrier = true;
        }
    }

    private void AdvanceCore(TimeSpan observedAtMonotonic, ref IntentBuffer intents)
    {
        // No time transitions run while the gesture is invalid, after a hold has started, or
        // without a candidate.
        if (_invalid || _holdStarted || !_candidateActive ||
            _frozenContext.Mode is not (KeyboardRecognitionMode.Runtime or
                                        KeyboardRecognitionMode.OnboardingTest))
        {
            return;
        }

        if (CanActivateConfiguredPress(_frozenContext) &&
            _frozenContext.CanAcceptPressToggle &&
            _pressReachedAt is { } pressReachedAt &&
            observedAtMonotonic - pressReachedAt >= PressConfirmationWindow)
        {
            _invalid = true;
            _cleanupBarrier = true;
            return;
        }

        // This applies only while _bindingCompletedAt is set, meaning the binding is still fully
        // down.
        if (_bindingCompletedAt is { } bindingCompletedAt &&
            CanStartConfiguredHold(_frozenContext) &&
            observedAtMonotonic - bindingCompletedAt >= HoldThreshold)
        {
            _holdStarted = true;
            intents.Add(KeyboardGestureIntent.HoldStarted);
        }
    }

    private void InvalidateActiveGesture(
        ref IntentBuffer intents,
        bool emitHoldAbort = true)
    {
        if (_holdStarted)
        {
            if (emitHoldAbort)
            {
                intents.Add(KeyboardGestureIntent.HoldAborted);
            }

            _holdStarted = false;
        }

        // With no candidate and nothing held, the recognizer stays idle instead of raising a
        // barrier.
        if (_candidateActive || _physicalDown.Count > 0)
        {
            _invalid = true;
            _cleanupBarrier = true;
        }
    }

    private void EnsureMonotonic(TimeSpan observedAtMonotonic)
    {
        if (_lastObservedAt is { } last && observedAtMonotonic < last)
        {
            throw new ArgumentOutOfRangeException(
                nameof(observedAtMonotonic),
                "Monotonic time cannot move backwards.");
        }

        // Equal timestamps are accepted; only a strictly earlier time throws.
        _lastObservedAt = observedAtMonotonic;
    }

    private GestureProcessingResult CreateResult(IntentBuffer intents, KeyConsumption consumption)
    {
        // The barrier and deadline are snapshotted after all of this call's state changes.
        var result = new GestureProcessingResult(
            intents.AsReadOnly(),
            consumption,
            _cleanupBarrier,
            NextDeadline)
        {
            CandidateReady = _candidateReady
        };
        _candidateReady = null;
        return result;
    }

    private static bool ContainsAny(
        IReadOnlySet<KeyboardKey> candidates,
        HashSet<KeyboardKey> keys)
    {
        // True if any binding key is still held.
        foreach (var key in candidates)
        {
            if (keys.Contains(key)) return true;
        }

        return false;
    }

    /// <summary>
    /// Neither _physicalDown nor _lastObservedAt is touched, so key tracking and time order survive
    /// a reset.
    /// </summary>
    private void ResetGestureState()
    {
        _candidateActive = false;
        _candidateReadyAnnounced = false;
        _candidateReady = null;
        _pressReached = false;
        _pressReachedAt = null;
        _holdStarted = false;
        _invalid = false;
        _cleanupBarrier = false;
        _bindingCompletedAt = null;
        _consumedKeys.Clear();
        _frozenContext = default;
    }

    /// <summary>Small command buffer so one low-level event cannot allocate intent objects.</summary>
    private struct IntentBuffer
    {
        /// <summary>
        /// Fixed slots for at most three intents. Callers pass the buffer by ref so Add mutations
        /// persist, while CreateResult only reads its copy.
        /// </summary>
        private KeyboardGestureIntent _first;
        private KeyboardGestureIntent _second;
        private KeyboardGestureIntent _third;

        public int Count { get; private set; }

        /// <summary>
        /// Fills the slots in order. A fourth intent throws instead of being dropped.
        /// </summary>
        public void Add(KeyboardGestureIntent intent)
        {
            switch (Count)
            {
                case 0:
                    _first = intent;
                    break;
                case 1:
                    _second = intent;
                    break;
                case 2:
                    _third = intent;
                    break;
                default:
                    throw new InvalidOperationException(
                        "A keyboard event produced too many intents.");
            }

            Count++;
        }

        /// <summary>
        /// Searches only the first Count slots through the read-only view.
        /// </summary>
        public readonly bool Contains(KeyboardGestureIntent intent)
        {
            return AsReadOnly().Contains(intent);
        }

        public readonly KeyboardGestureIntents AsReadOnly()
        {
            return new KeyboardGestureIntents(Count, _first, _second, _third);
        }
    }
}
