/*
 * Records for onboarding analytics events, each carrying the stage it concerns and a shared
 * context that is set with init. The variants cover onboarding start, a stage being shown, moves
 * between stages, and named facts with property bags.
 */
namespace Mivatro.Application;

public abstract record OnboardingAnalyticsRecord(OnboardingStep Stage)
{
    public AnalyticsContext Context { get; init; }
}

public sealed record OnboardingStartedAnalytics(
    OnboardingStep Stage,
    OnboardingEntrypoint Entrypoint,
    OnboardingResumeKind ResumeKind,
    bool IsFirstRun
) : OnboardingAnalyticsRecord(Stage);

public sealed record OnboardingStageShownAnalytics(
    OnboardingStep Stage,
    int StageIndex,
    OnboardingStageStatus Status
) : OnboardingAnalyticsRecord(Stage)
{
    /// <summary>
    /// This is init-only, so it stays false unless it is set in an object initializer or a
    /// with-expression.
    /// </summary>
    public bool Satisfied { get; init; }
}

public sealed record OnboardingStageTransitionAnalytics(
    OnboardingStep Stage,
    OnboardingStep PreviousStage,
    OnboardingStep NextStage,
    OnboardingTransitionReason Reason
) : OnboardingAnalyticsRecord(Stage);

public sealed record OnboardingFactAnalytics(
    OnboardingStep Stage,
    string Name,
    AnalyticsProperties Fields
) : OnboardingAnalyticsRecord(Stage)
{
    public bool AuthPage { get; init; }
}
