/*
 * Defines immutable analytics records for onboarding events, each deriving from
 * OnboardingAnalyticsRecord and passing its stage to that base, while the shortcut-capture record
 * fixes its stage itself.
 */
using System;

namespace Mivatro.Application;

public sealed record OnboardingPermissionStateCheckedAnalytics(
    OnboardingStep Stage,
    OnboardingPermissionState PermissionState,
    OnboardingCheckTrigger Trigger) : OnboardingAnalyticsRecord(Stage);

public sealed record OnboardingExternalStepOpenedAnalytics(
    OnboardingStep Stage,
    Guid ExternalStepId,
    SettingsDestination Destination,
    OnboardingPermissionState StateBeforeOpen) : OnboardingAnalyticsRecord(Stage)
{
    /// <summary>
    /// Defaults to true when an initializer leaves it unset, so only a rejected open needs it set
    /// to false.
    /// </summary>
    public bool Accepted { get; init; } = true;
}

public sealed record OnboardingExternalStepReturnedAnalytics(
    OnboardingStep Stage,
    Guid ExternalStepId,
    SettingsDestination Destination,
    OnboardingExternalReturnResult ReturnResult,
    OnboardingPermissionState StateBeforeReturn,
    OnboardingPermissionState StateAfterReturn,
    OnboardingElapsedBucket ElapsedBucket) : OnboardingAnalyticsRecord(Stage)
{
    /// <summary>
    /// Nullable with no default, so it stays null unless an initializer sets it, which keeps an
    /// unset outcome apart from false.
    /// </summary>
    public bool? Satisfied { get; init; }
}

public sealed record OnboardingStageBlockedAnalytics(
    OnboardingStep Stage,
    OnboardingBlocker Blocker) : OnboardingAnalyticsRecord(Stage);

public sealed record OnboardingRecoveryActionAnalytics(
    OnboardingStep Stage,
    OnboardingRecoveryAction Action,
    OnboardingRecoveryActionResult Result) : OnboardingAnalyticsRecord(Stage);

/// <summary>
/// Takes no stage parameter, and the base always receives OnboardingStep.ShortcutCheck.
/// </summary>
public sealed record OnboardingShortcutCaptureAnalytics(
    OnboardingShortcutCaptureAction Action) : OnboardingAnalyticsRecord(OnboardingStep.ShortcutCheck);
