/*
 * Tracks the conditions that decide whether the keyboard runtime listens, and pushes each
 * recomputed base mode to an injected sink. Every public setter takes one lock. It returns
 * RejectedStale when the value is already held; otherwise it stores the value and calls
 * PublishLocked. PublishLocked derives Listening or Disabled, bumps a generation counter and
 * returns the sink's result. EvaluateInitial sets the startup flags together and publishes even
 * when nothing changed.
 */
namespace Mivatro.Application;

public sealed class KeyboardRuntimeEligibilityCoordinator(IKeyboardRuntimeBaseModeSink sink)
{
    private readonly object _sync = new();

    private readonly IKeyboardRuntimeBaseModeSink _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    private bool _authenticated;
    private bool _deviceOnboardingCompleted;
    private bool _applicationRunning;
    private bool _onboardingVoiceTutorialActive;
    private bool _onboardingKeyboardTestActive;
    private bool _isDevelopmentVoiceShortcutListeningAvailable;
    /// <summary>
    /// Starts true to match EffectiveListeningEnabled's result while availability is false, which
    /// is its default.
    /// </summary>
    private bool _isDevelopmentVoiceShortcutListeningEnabled = true;
    /// <summary>
    /// Incremented once per publish and exposed through PolicyGeneration, so callers can tell which
    /// evaluation the sink last received.
    /// </summary>
    private long _policyGeneration;
    private KeyboardRuntimeBaseMode _currentMode = KeyboardRuntimeBaseMode.Disabled;

    public long PolicyGeneration
    {
        get { lock (_sync) return _policyGeneration; }
    }

    public KeyboardRuntimeBaseMode CurrentMode
    {
        get { lock (_sync) return _currentMode; }
    }

    public KeyboardBaseModeApplyResult EvaluateInitial(
        bool authenticated,
        bool deviceOnboardingCompleted,
        bool applicationRunning,
        bool isDevelopmentVoiceShortcutListeningAvailable = false,
        bool isDevelopmentVoiceShortcutListeningEnabled = true)
    {
        lock (_sync)
        {
            _authenticated = authenticated;
            _deviceOnboardingCompleted = deviceOnboardingCompleted;
            _applicationRunning = applicationRunning;
            _isDevelopmentVoiceShortcutListeningAvailable = isDevelopmentVoiceShortcutListeningAvailable;
            // Stored in effective form, so the later staleness check in
            // SetDevelopmentVoiceShortcutListening compares like with like.
            _isDevelopmentVoiceShortcutListeningEnabled = EffectiveListeningEnabled(
                isDevelopmentVoiceShortcutListeningAvailable,
                isDevelopmentVoiceShortcutListeningEnabled);
            // Publishes without any staleness check, so the sink receives a mode and a new
            // generation even if every flag already matched.
            return PublishLocked(KeyboardBaseModeChangeReason.InitialEvaluation, force: true);
        }
    }

    public KeyboardBaseModeApplyResult SetDevelopmentVoiceShortcutListening(
        bool isAvailable,
        bool isEnabled)
    {
        lock (_sync)
        {
            var enabled = EffectiveListeningEnabled(isAvailable, isEnabled);
            // Compared on effective values. With isAvailable false, isEnabled true and false both
            // give enabled true, so flipping only isEnabled while unavailable is rejected as
            // stale.
            var unchanged = _isDevelopmentVoiceShortcutListeningAvailable == isAvailable
                && _isDevelopmentVoiceShortcutListeningEnabled == enabled;
            if (unchanged)
            {
                return KeyboardBaseModeApplyResult.RejectedStale;
            }

            _isDevelopmentVoiceShortcutListeningAvailable = isAvailable;
            _isDevelopmentVoiceShortcutListeningEnabled = enabled;
            return PublishLocked(KeyboardBaseModeChangeReason.DevelopmentVoiceShortcutListeningChanged, force: false);
        }
    }

    public KeyboardBaseModeApplyResult SetAuthenticated(bool authenticated)
    {
        lock (_sync)
        {
            // A no-op change returns RejectedStale without publishing, so repeated equal calls
            // leave the generation and the sink untouched.
            if (_authenticated == authenticated)
            {
                return KeyboardBaseModeApplyResult.RejectedStale;
            }

            _authenticated = authenticated;
            return PublishLocked(KeyboardBaseModeChangeReason.AuthenticationChanged, force: false);
        }
    }

    public KeyboardBaseModeApplyResult SetDeviceOnboardingCompleted(bool completed)
    {
        lock (_sync)
        {
            if (_deviceOnboardingCompleted == completed)
            {
                return KeyboardBaseModeApplyResult.RejectedStale;
            }

            _deviceOnboardingCompleted = completed;
            return PublishLocked(KeyboardBaseModeChangeReason.OnboardingCompletionChanged, force: false);
        }
    }

    public KeyboardBaseModeApplyResult SetApplicationRunning(bool running)
    {
        lock (_sync)
        {
            if (_applicationRunning == running)
            {
                return KeyboardBaseModeApplyResult.RejectedStale;
            }

            _applicationRunning = running;
            return PublishLocked(KeyboardBaseModeChangeReason.ApplicationLifecycleChanged, force: false);
        }
    }

    public KeyboardBaseModeApplyResult SetOnboardingVoiceTutorialActive(bool active)
    {
        lock (_sync)
        {
            if (_onboardingVoiceTutorialActive == active)
            {
                return KeyboardBaseModeApplyResult.RejectedStale;
            }

            _onboardingVoiceTutorialActive = active;
            return PublishLocked(KeyboardBaseModeChangeReason.OnboardingCompletionChanged, force: false);
        }
    }

    public KeyboardBaseModeApplyResult SetOnboardingKeyboardTestActive(bool active)
    {
        lock (_sync)
        {
            if (_onboardingKeyboardTestActive == active)
            {
                return KeyboardBaseModeApplyResult.RejectedStale;
            }

            _onboardingKeyboardTestActive = active;
            return PublishLocked(KeyboardBaseModeChangeReason.OnboardingKeyboardTestChanged, force: false);
        }
    }

    /// <summary>
    /// Must be called with _sync held. The sink is invoked inside the lock, so this coordinator
    /// hands it modes one at a time in generation order.
    /// </summary>
    private KeyboardBaseModeApplyResult PublishLocked(
        KeyboardBaseModeChangeReason reason,
        bool force)
    {
        // An active voice tutorial or keyboard test overrides both the onboarding-completed gate
        // and the development-listening gate. Example: authenticated and running, onboarding not
        // completed, keyboard test active, development listening available but disabled gives
        // Listening. With the test inactive, the same flags give Disabled.
        var onboardingListeningActive = _onboardingVoiceTutorialActive || _onboardingKeyboardTestActive;
        var mode = _authenticated
                   && _applicationRunning
                   && (_deviceOnboardingCompleted || onboardingListeningActive)
                   && (onboardingListeningActive
                       || !_isDevelopmentVoiceShortcutListeningAvailable
                       || _isDevelopmentVoiceShortcutListeningEnabled)
            ? KeyboardRuntimeBaseMode.Listening
            : KeyboardRuntimeBaseMode.Disabled;

        _currentMode = mode;
        // checked makes an overflow past long.MaxValue throw OverflowException instead of wrapping
        // to a negative generation.
        var generation = checked(_policyGeneration + 1);
        _policyGeneration = generation;
        return _sink.ApplyBaseMode(mode, generation, reason);
    }

    /// <summary>
    /// Only an available feature can be disabled; an unavailable one counts as enabled, so it never
    /// blocks Listening.
    /// </summary>
    private static bool EffectiveListeningEnabled(
        bool isAvailable,
        bool isEnabled)
        => !isAvailable || isEnabled;
}
