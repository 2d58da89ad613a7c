
/*
 * Turns the outcome of a microphone permission probe, either a full check or a return from
 * settings, into analytics properties named probe_reason, permission_state and outcome. Both entry
 * points first screen out cancelled, faulted, failed or outdated results. Only a ready snapshot
 * with the expected revision reaches Published, which maps the microphone access kind. Result then
 * derives the coarse outcome from the probe reason.
 */
namespace Mivatro.Application;

/// <summary>
/// Classifies one pending full-check receipt. Superseding / stale outcomes
/// map to the shared <c>skipped</c> coarse vocabulary; unexplained declines
/// to <c>unknown</c>-equivalent descriptors.
/// </summary>
public static class OnboardingPermissionProbeAnalytics
{
    public static AnalyticsProperties FromFullCheck(
        RunFullCheckResult result,
        EnvironmentReadinessState state,
        bool cancelled,
        bool faulted)
    {
        // Cancelled is checked before faulted, so a receipt flagged both ways reports "cancelled".
        if (cancelled) return Result("cancelled");
        if (faulted) return Result("failed");
        if (result is null || result.Kind != RunFullCheckResultKind.Published) return Result("superseded");

        if (state is EnvironmentReadinessState.RefreshFailedState) return Result("failed");
        // The state must be ready and carry the published revision; a result at revision 5 against
        // a ready revision 6 means a newer check replaced it, so it counts as superseded.
        if (state is not EnvironmentReadinessState.ReadyState ready
            || ready.Snapshot.Revision != result.Revision)
        {
            return Result("superseded");
        }

        return Published(ready.Snapshot);
    }

    public static AnalyticsProperties FromSettingsReturn(
        EnvironmentReadinessState before,
        EnvironmentReadinessState after)
    {
        // The same state instance on both sides means nothing was refreshed while the user was in
        // settings.
        if (ReferenceEquals(before, after)) return Result("superseded");
        if (after is EnvironmentReadinessState.RefreshFailedState) return Result("failed");

        var previousRevision = before is EnvironmentReadinessState.ReadyState beforeReady
            ? (long?)beforeReady.Snapshot.Revision
            : null;

        // A new revision from a settings-return check is required; when before was not ready,
        // previousRevision is null, so any ready revision counts as new.
        if (after is not EnvironmentReadinessState.ReadyState afterReady
            || afterReady.Snapshot.Revision == previousRevision
            || afterReady.Snapshot.CheckReason != FullCheckReason.SettingsReturn)
        {
            return Result("superseded");
        }

        return Published(afterReady.Snapshot);
    }

    private static AnalyticsProperties Published(EnvironmentReadinessSnapshot snapshot)
    {
        var permission = snapshot.MicrophoneAccess.Kind switch
        {
            MicrophoneAccessKind.Allowed => "allowed",
            MicrophoneAccessKind.Denied => "denied",
            MicrophoneAccessKind.SystemRestricted => "system_restricted",
            MicrophoneAccessKind.NotObserved => "not_observed",
            MicrophoneAccessKind.CheckFailed => "check_failed",
            _ => "unknown",
        };
        return Result("published", permission);
    }

    /// <summary>
    /// For example, ("published", "check_failed") gives outcome "failed", and "superseded" gives
    /// permission "unknown" with outcome "skipped".
    /// </summary>
    private static AnalyticsProperties Result(string probe, string permission = "unknown") =>
        AnalyticsProperties.Strings(
            ("probe_reason", probe),
            ("permission_state", permission),
            ("outcome", probe switch
            {
                "published" => permission == "check_failed" ? "failed" : "success",
                "cancelled" => "cancelled",
                "superseded" => "skipped",
                _ => "failed",
            }));
}
