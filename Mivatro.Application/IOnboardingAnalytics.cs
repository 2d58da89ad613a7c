namespace Mivatro.Application;

/// <summary>Captures analytics events emitted by the onboarding workflow.</summary>
public interface IOnboardingAnalytics
{
    /// <summary>Captures an analytics record emitted by the onboarding workflow.</summary>
    /// <param name="analyticsRecord">The analytics record to capture.</param>
    void Capture(OnboardingAnalyticsRecord analyticsRecord);

    /// <summary>Captures the ambient analytics session for the current background work.</summary>
    /// <returns>The captured analytics session used by background analytics capture.</returns>
    public AnalyticsContext? FreezeContext() => null;
}
