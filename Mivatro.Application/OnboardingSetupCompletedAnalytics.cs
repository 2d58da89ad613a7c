namespace Mivatro.Application;

/// <summary>The terminal analytics record for completing the onboarding workflow.</summary>
public sealed record OnboardingSetupCompletedAnalytics(
    OnboardingStep Stage,
    OnboardingCompletionReason CompletionReason,
    OnboardingStep LastStage)
    : OnboardingAnalyticsRecord(Stage);
