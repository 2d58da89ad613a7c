namespace Mivatro.Application;

/// <summary>
/// Represents a failure that requires a specific owner to recover.
/// </summary>
public sealed record OnboardingBlocker(
    OnboardingBlockerOwner Owner,
    OnboardingFailureCode FailureCode,
    OnboardingRecoveryAction RecoveryAction);
