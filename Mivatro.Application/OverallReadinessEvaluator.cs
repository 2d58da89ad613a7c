/*
 * Reduces a readiness snapshot to an overall verdict. Microphone access, capture devices and the
 * local probe each map to at most one blocker, and the blockers are gathered in a set so repeats
 * collapse. A not-ready result with no mapped blocker falls back to CheckFailed. The blockers are
 * then sorted, and the first becomes the primary one.
 */
namespace Mivatro.Application;

public static class OverallReadinessEvaluator
{
    public static OverallReadiness Evaluate(EnvironmentReadinessSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Several sources can yield the same blocker. For example, Denied access and an
        // AccessDenied probe each add AccessDenied, but it is kept only once.
        HashSet<ReadinessBlocker> blockers = new();

        switch (snapshot.MicrophoneAccess.Kind)
        {
            case MicrophoneAccessKind.SystemRestricted:
                blockers.Add(ReadinessBlocker.SystemRestricted);
                break;
            case MicrophoneAccessKind.Denied:
                blockers.Add(ReadinessBlocker.AccessDenied);
                break;
            case MicrophoneAccessKind.CheckFailed:
                blockers.Add(ReadinessBlocker.CheckFailed);
                break;
            // NotObserved for any other reason adds nothing here. That case relies on the fallback
            // below if nothing else blocks.
            case MicrophoneAccessKind.NotObserved
                when snapshot.MicrophoneAccess.NotObservedReason is MicrophoneAccessNotObservedReason.DeviceSelectionRequired:
                blockers.Add(ReadinessBlocker.DeviceSelectionRequired);
                break;
        }

        switch (snapshot.CaptureDevices.Kind)
        {
            case CaptureDevicesKind.Missing:
                blockers.Add(ReadinessBlocker.DevicesMissing);
                break;
            case CaptureDevicesKind.Unavailable:
                blockers.Add(ReadinessBlocker.DevicesUnavailable);
                break;
            case CaptureDevicesKind.CheckFailed:
                blockers.Add(ReadinessBlocker.CheckFailed);
                break;
            case CaptureDevicesKind.Available when snapshot.EffectiveCaptureTarget is null:
                blockers.Add(ReadinessBlocker.DeviceSelectionRequired);
                break;
        }

        switch (snapshot.LocalProbe.Kind)
        {
            case LocalProbeKind.AccessDenied:
                blockers.Add(ReadinessBlocker.AccessDenied);
                break;
            case LocalProbeKind.Unavailable:
                blockers.Add(ReadinessBlocker.ProbeUnavailable);
                break;
            case LocalProbeKind.TimedOut:
                blockers.Add(ReadinessBlocker.ProbeTimedOut);
                break;
            case LocalProbeKind.CheckFailed:
                blockers.Add(ReadinessBlocker.CheckFailed);
                break;
            // A skipped probe reports the blocker for its cause. So a probe not run for lack of
            // devices matches what the device check reports.
            case LocalProbeKind.NotRun:
                AddNotRunBlocker(snapshot.LocalProbe.NotRunReason, blockers);
                break;
        }

        // When all four conditions hold, none of the switches above adds a blocker. A ready result
        // therefore always carries an empty list.
        bool isReady = snapshot.MicrophoneAccess.Kind == MicrophoneAccessKind.Permitted
            && snapshot.CaptureDevices.Kind == CaptureDevicesKind.Available
            && snapshot.EffectiveCaptureTarget is not null
            && snapshot.LocalProbe.Kind == LocalProbeKind.Succeeded;

        // For example, access NotObserved for a reason other than device selection adds no blocker
        // and is not Permitted. CheckFailed is added so that not-ready never comes back with no
        // reason.
        if (!isReady && blockers.Count == 0)
        {
            blockers.Add(ReadinessBlocker.CheckFailed);
        }

        // Sorting is by the enum's underlying value, so the primary blocker is the lowest declared
        // one, not the first one found.
        ReadinessBlocker[] orderedBlockers = blockers
            .OrderBy(blocker => blocker)
            .ToArray();
        return new OverallReadiness(isReady, orderedBlockers, orderedBlockers.Length is 0 ? null : orderedBlockers[0]);
    }

    /// <summary>
    /// A null or unlisted reason maps to CheckFailed.
    /// </summary>
    private static void AddNotRunBlocker(ProbeNotRunReason? reason, ISet<ReadinessBlocker> blockers)
    {
        blockers.Add(reason switch
        {
            ProbeNotRunReason.SystemRestricted => ReadinessBlocker.SystemRestricted,
            ProbeNotRunReason.NoCaptureDevice => ReadinessBlocker.DevicesMissing,
            ProbeNotRunReason.NoActiveDevice => ReadinessBlocker.DevicesUnavailable,
            ProbeNotRunReason.DeviceSelectionRequired => ReadinessBlocker.DeviceSelectionRequired,
            _ => ReadinessBlocker.CheckFailed
        });
    }
}
