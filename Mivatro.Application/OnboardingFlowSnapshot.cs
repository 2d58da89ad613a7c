using Mivatro.Domain.Keyboard;
using Mivatro.Windows.KeyboardProtocol;
using System.Collections.ObjectModel;

namespace Mivatro.Application;
/// <summary>Immutable activation snapshot consumed by the pure onboarding planner.</summary>
public sealed record OnboardingFlowSnapshot
{
    /// <summary>Creates an immutable activation snapshot and normalizes the ordered recovery-action set.</summary>
    public OnboardingFlowSnapshot(
        long activationGeneration,
        OnboardingStep step,
        EnvironmentReadinessState readiness,
        KeyboardCapabilitySnapshot keyboardCapability,
        DeviceOnboardingCompletionSnapshot completion,
        KeyboardSessionHandle? activeSessionHandle = null,
        ShortcutBindingSet? frozenBindingSnapshot = null,
        KeyboardSessionProgressKind? keyboardProgress = null,
        ShortcutBinding? captureCandidate = null,
        bool hasPassed = false,
        bool isBusy = false,
        OnboardingBlocker? blocker = null,
        IEnumerable<OnboardingRecoveryAction>? recoveryActions = null,
        OnboardingVoiceTutorialSnapshot? voiceTutorial = null)
    {
        // Zero is accepted as a valid generation; only negative values throw, before any field is
        // assigned.
        ArgumentOutOfRangeException.ThrowIfNegative(activationGeneration);
        ActivationGeneration = activationGeneration;
        Step = step;
        // Readiness, capability and completion are required parts: a null throws
        // ArgumentNullException naming the parameter, so a snapshot never exists without them.
        Readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        KeyboardCapability = keyboardCapability ?? throw new ArgumentNullException(nameof(keyboardCapability));
        Completion = completion ?? throw new ArgumentNullException(nameof(completion));
        // The optional session and keyboard fields are stored as given, with null meaning absent;
        // no consistency between them is checked here.
        ActiveSessionHandle = activeSessionHandle;
        FrozenBindingSnapshot = frozenBindingSnapshot;
        KeyboardProgress = keyboardProgress;
        CaptureCandidate = captureCandidate;
        HasPassed = hasPassed;
        IsBusy = isBusy;
        Blocker = blocker;
        // Distinct keeps the first occurrence of each action in input order, so a repeated action
        // drops out without reordering the rest. A null sequence yields an empty list rather than
        // null. The array is copied before wrapping, so later changes to the caller's sequence
        // never reach this snapshot.
        RecoveryActions = new ReadOnlyCollection<OnboardingRecoveryAction>((recoveryActions ?? [])
            .Distinct()
            .ToArray());
        // A null tutorial falls back to the shared Inactive snapshot, so VoiceTutorial is never
        // null and readers need no null check.
        VoiceTutorial = voiceTutorial ?? OnboardingVoiceTutorialSnapshot.Inactive;
    }

    /// <summary>Monotonic generation used to reject stale capability, dictation, and paste completions.</summary>
    public long ActivationGeneration { get; }

    /// <summary>Current onboarding step presented to the user.</summary>
    public OnboardingStep Step { get; }

    /// <summary>Normalized Windows and account readiness state.</summary>
    public EnvironmentReadinessState Readiness { get; }

    /// <summary>Generation-tagged verified keyboard capability snapshot.</summary>
    public KeyboardCapabilitySnapshot KeyboardCapability { get; }

    /// <summary>Durable and session-scoped completion checkpoints for the current device.</summary>
    public DeviceOnboardingCompletionSnapshot Completion { get; }

    /// <summary>Active keyboard session handle when onboarding owns a hardware lease.</summary>
    public KeyboardSessionHandle? ActiveSessionHandle { get; }

    /// <summary>Frozen exact binding set that authorized the current keyboard preflight.</summary>
    public ShortcutBindingSet? FrozenBindingSnapshot { get; }

    /// <summary>Combined owner-scoped keyboard progress for keyboard and shortcut-selection bindings.</summary>
    public KeyboardSessionProgressKind? KeyboardProgress { get; }

    /// <summary>Next unregistered shortcut candidate, if one exists.</summary>
    public ShortcutBinding? CaptureCandidate { get; }

    /// <summary>Whether the current keyboard preflight has fully passed.</summary>
    public bool HasPassed { get; }

    /// <summary>Whether onboarding is waiting for hardware or a pending service runtime transaction.</summary>
    public bool IsBusy { get; }

    /// <summary>Optional terminal blocker that disables all gesture input until recovery clears it.</summary>
    public OnboardingBlocker? Blocker { get; }

    /// <summary>Ordered recovery controls derived from the pure state machine.</summary>
    public IReadOnlyList<OnboardingRecoveryAction> RecoveryActions { get; }

    /// <summary>Current voice-tutorial pacing and recovery state.</summary>
    public OnboardingVoiceTutorialSnapshot VoiceTutorial { get; }
}
