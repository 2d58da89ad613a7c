namespace Mivatro.Application;

/// <summary>
/// How onboarding is entered on this device: a first run, a resume of unfinished setup, or a
/// finished setup restored as ready.
/// </summary>
public enum DeviceOnboardingEntryKind
{
    FirstRun,
    Resume,
    RestoredReady
}
