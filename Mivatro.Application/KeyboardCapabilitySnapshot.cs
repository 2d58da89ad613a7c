/*
 * Holds one immutable set of keyboard facts: a capability revision, a runtime policy generation
 * with its cancellation token, engine and configuration states, base and effective modes, and
 * flags saying which operations may start. Values are set only through the constructor, and every
 * property is get-only, so a snapshot never changes once built. The constructor checks the two
 * numeric ranges and rejects null states; the other values are stored as passed.
 */
using System;
using System.Threading;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Application;

public sealed class KeyboardCapabilitySnapshot
{
    public KeyboardCapabilitySnapshot(
        long capabilityRevision,
        long runtimePolicyGeneration,
        CancellationToken runtimePolicyLifetimeCancellation,
        KeyboardEngineState engine,
        KeyboardConfigurationState configuration,
        KeyboardRuntimeBaseMode baseMode,
        KeyboardInteractionMode effectiveMode,
        bool runtimeConsumerAttached,
        bool canStartRuntimeRecognition,
        bool canStartOnboardingTest,
        bool canStartOnboardingCapture,
        bool canStartVoiceShortcutSettingsCapture,
        bool canResetKeyboard)
    {
        // A revision of 0 is accepted, and any negative value throws before any property is
        // assigned.
        ArgumentOutOfRangeException.ThrowIfNegative(capabilityRevision);

        // Unlike the capability revision, the generation accepts -1 as its lowest value; -2 or
        // anything lower throws.
        if (runtimePolicyGeneration < -1L)
        {
            throw new ArgumentOutOfRangeException(nameof(runtimePolicyGeneration));
        }
        CapabilityRevision = capabilityRevision;
        RuntimePolicyGeneration = runtimePolicyGeneration;
        // CancellationToken is a struct, so the snapshot keeps a copy that still observes the same
        // source as the caller's token.
        RuntimePolicyLifetimeCancellation = runtimePolicyLifetimeCancellation;
        // A null engine or configuration throws here, so both properties are non-null on every
        // snapshot that gets built.
        Engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        BaseMode = baseMode;
        EffectiveMode = effectiveMode;
        RuntimeConsumerAttached = runtimeConsumerAttached;
        // The flags are taken as given; nothing here derives them from or checks them against the
        // engine, configuration or modes.
        CanStartRuntimeRecognition = canStartRuntimeRecognition;
        CanStartOnboardingTest = canStartOnboardingTest;
        CanStartOnboardingCapture = canStartOnboardingCapture;
        CanStartVoiceShortcutSettingsCapture = canStartVoiceShortcutSettingsCapture;
        CanResetKeyboard = canResetKeyboard;
    }

    public long CapabilityRevision { get; }

    public long RuntimePolicyGeneration { get; }

    public CancellationToken RuntimePolicyLifetimeCancellation { get; }

    public KeyboardEngineState Engine { get; }

    public KeyboardConfigurationState Configuration { get; }

    public KeyboardRuntimeBaseMode BaseMode { get; }

    public KeyboardInteractionMode EffectiveMode { get; }

    public bool RuntimeConsumerAttached { get; }

    public bool CanStartRuntimeRecognition { get; }

    public bool CanStartOnboardingTest { get; }

    public bool CanStartOnboardingCapture { get; }

    public bool CanStartVoiceShortcutSettingsCapture { get; }

    public bool CanResetKeyboard { get; }
}
