namespace Mivatro.Application;

/// <summary>
/// Root state used during the first-time experience.
/// </summary>
/// <param name="Generation">Root lifecycle version.</param>
/// <param name="User">Owner of this onboarding flow.</param>
/// <param name="Flow">Immutable step, progress, and input state.</param>
public sealed record Onboarding(
    long Generation,
    AuthenticatedUser User,
    OnboardingFlowSnapshot Flow
) : AppRootState(Generation, User);
