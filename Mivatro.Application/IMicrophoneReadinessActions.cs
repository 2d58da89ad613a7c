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

    /// <summary>
    /// Writes the microphone preference in use back to the preference store once setup has
    /// completed, so the preference the finished setup relied on becomes the stored one.
    /// </summary>
    Task CommitRecoveredPreferenceAuthorityAsync(CancellationToken cancellationToken);

    Task<OpenSystemSettingsResult> OpenSystemSettingsAsync(
        SettingsDestination destination,
        CancellationToken cancellationToken);
}
