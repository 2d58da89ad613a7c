/*
 * Merges two activation flags, main root and onboarding voice, into one combined active state and
 * pushes it to a text-delivery lifecycle and a voice-attempt lifecycle. A revision counter under
 * one lock records each flip of the combined state. A second lock serializes applying that state,
 * so the downstream calls run outside the state lock. If the state changes while applying, the
 * loop reapplies the newest snapshot.
 */
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed record VoiceIslandHoverChangedEventArgs(
    long PresentationGeneration,
    bool IsHovered);

internal sealed class VoiceRootLifecycleComposite : IVoiceRootLifecycle, IOnboardingVoiceRuntimeLifecycle
{
    private enum VoiceRootActivationSource
    {
        Main,
        OnboardingVoice
    }

    private readonly ITextDeliveryRootLifecycle _textDelivery;
    private readonly IVoiceRootLifecycle _voiceAttempt;
    private readonly object _applySync = new();
    private readonly object _sync = new();
    /// <summary>
    /// Last revision pushed to both downstream lifecycles; equal to _stateRevision means nothing is
    /// pending.
    /// </summary>
    private long _appliedRevision;
    /// <summary>
    /// Counts inactive-to-active transitions and is passed to text delivery alongside the state.
    /// </summary>
    private long _mainGeneration;
    private bool _mainActive;
    private bool _mainRootActive;
    private bool _onboardingVoiceActive;
    private long _stateRevision;

    internal VoiceRootLifecycleComposite(
        IVoiceRootLifecycle voiceAttempt,
        ITextDeliveryRootLifecycle textDelivery)
    {
        _voiceAttempt = voiceAttempt ?? throw new ArgumentNullException(nameof(voiceAttempt));
        _textDelivery = textDelivery ?? throw new ArgumentNullException(nameof(textDelivery));
    }

    public void SetMainActive(bool active)
    {
        SetSourceActive(VoiceRootActivationSource.Main, active);
    }

    public void SetOnboardingVoiceActive(bool active)
    {
        SetSourceActive(VoiceRootActivationSource.OnboardingVoice, active);
    }

    private void SetSourceActive(VoiceRootActivationSource source, bool active)
    {
        lock (_sync)
        {
            switch (source)
            {
                case VoiceRootActivationSource.Main:
                    _mainRootActive = active;
                    break;
                case VoiceRootActivationSource.OnboardingVoice:
                    _onboardingVoiceActive = active;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(source));
            }

            // Either source keeps the combined state active: turning main off while onboarding is
            // on changes nothing and bumps no revision.
            var combinedActive = _mainRootActive || _onboardingVoiceActive;
            if (_mainActive != combinedActive)
            {
                // Only activation advances the generation, so a later deactivation reports the
                // generation of the activation it ends.
                if (combinedActive)
                    _mainGeneration = checked(_mainGeneration + 1);
                _mainActive = combinedActive;
                _stateRevision = checked(_stateRevision + 1);
            }

            // Skips the apply lock entirely when every revision is already applied.
            if (_appliedRevision == _stateRevision) return;
        }

        // One applier at a time; the downstream calls happen without holding _sync, so flag
        // updates are not blocked by them.
        lock (_applySync)
        {
            while (true)
            {
                long stateRevision;
                long generation;
                bool mainActive;
                lock (_sync)
                {
                    if (_appliedRevision == _stateRevision) return;
                    stateRevision = _stateRevision;
                    generation = _mainGeneration;
                    mainActive = _mainActive;
                }

                _textDelivery.SetMainState(mainActive, generation);
                _voiceAttempt.SetMainActive(mainActive);

                lock (_sync)
                {
                    // State moved during the calls, so loop and apply the newer snapshot rather
                    // than mark a stale revision as applied.
                    if (_stateRevision != stateRevision) continue;
                    _appliedRevision = stateRevision;
                    return;
                }
            }
        }
    }
}
