namespace Mivatro.Application;

public interface IMicrophoneReadinessActions
{
    Task<RunFullCheckResult> RunFullCheckAsync(
        FullCheckReason reason,
        MicrophoneProbeTarget target,
        CancellationToken cancellationToken);

    /// <summary>
    /// Commits the preference chosen by a probe against an expected revision.
    /// </summary>
    Task<CommitProbedPreferenceResult> CommitProbedPreferenceAsync(
        long expectedRevision,
        CancellationToken cancellationToken);

    Task<OpenSystemSettingsResult> OpenSystemSettingsAsync(
        SettingsDestination destination,
        CancellationToken cancellationToken);
}
