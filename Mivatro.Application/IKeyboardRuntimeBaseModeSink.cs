/*
 * Applies a runtime base mode together with a policy generation and a change reason. The result is
 * one of two outcomes, Applied or RejectedStale. The reasons list the triggers a new evaluation
 * can carry, starting with InitialEvaluation.
 */
namespace Mivatro.Application;

public enum KeyboardBaseModeChangeReason
{
    InitialEvaluation,
    AuthenticationChanged,
    OnboardingCompletionChanged,
    ApplicationLifecycleChanged,
    DevelopmentVoiceShortcutListeningChanged,
    OnboardingKeyboardTestChanged
}

public enum KeyboardBaseModeApplyResult
{
    Applied,
    RejectedStale
}

public interface IKeyboardRuntimeBaseModeSink
{
    KeyboardBaseModeApplyResult ApplyBaseMode(
        KeyboardRuntimeBaseMode mode,
        long policyGeneration,
        KeyboardBaseModeChangeReason reason);
}
