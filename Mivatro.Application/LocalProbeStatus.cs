/*
 * Records the outcome of a local microphone probe as one of six kinds, built only through the
 * static factories. Each factory sets Kind plus at most one detail field that explains it: a
 * not-run reason, a level, an unavailable reason, a timeout step or a failure code. All other
 * fields stay null, so readers must branch on Kind before trusting a detail.
 */
namespace Mivatro.Application;

public sealed record LocalProbeStatus
{
    public LocalProbeKind Kind { get; }
    public ProbeNotRunReason? NotRunReason { get; }
    /// <summary>
    /// Set only by Succeeded, where it is guaranteed to be between 0 and 14; null for every other
    /// kind.
    /// </summary>
    public int? CoarseMicrophoneLevel { get; }
    public ProbeUnavailableReason? UnavailableReason { get; }
    public ProbeTimeoutStep? TimeoutStep { get; }
    public ReadinessFailureCode? FailureCode { get; }

    private LocalProbeStatus(
        LocalProbeKind kind,
        ProbeNotRunReason? notRunReason = null,
        int? coarseMicrophoneLevel = null,
        ProbeUnavailableReason? unavailableReason = null,
        ProbeTimeoutStep? timeoutStep = null,
        ReadinessFailureCode? failureCode = null)
    {
        Kind = kind;
        NotRunReason = notRunReason;
        CoarseMicrophoneLevel = coarseMicrophoneLevel;
        UnavailableReason = unavailableReason;
        TimeoutStep = timeoutStep;
        FailureCode = failureCode;
    }

    public static LocalProbeStatus NotRun(ProbeNotRunReason reason)
    {
        return new LocalProbeStatus(
            LocalProbeKind.NotRun,
            notRunReason: reason);
    }

    public static LocalProbeStatus Succeeded(
        int coarseMicrophoneLevel)
    {
        // The level must lie in the inclusive range 0 to 14; for example, 14 is accepted, while -1
        // or 15 throws ArgumentOutOfRangeException and no status is created.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            coarseMicrophoneLevel,
            0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            coarseMicrophoneLevel,
            14);

        return new LocalProbeStatus(
            LocalProbeKind.Succeeded,
            coarseMicrophoneLevel: coarseMicrophoneLevel);
    }

    /// <summary>
    /// Carries no detail, so every optional field is null for this kind.
    /// </summary>
    public static LocalProbeStatus AccessDenied()
    {
        return new LocalProbeStatus(LocalProbeKind.AccessDenied);
    }

    public static LocalProbeStatus Unavailable(
        ProbeUnavailableReason reason)
    {
        return new LocalProbeStatus(
            LocalProbeKind.Unavailable,
            unavailableReason: reason);
    }

    /// <summary>
    /// Only the step that timed out is stored; the level and reasons stay null.
    /// </summary>
    public static LocalProbeStatus TimedOut(
        ProbeTimeoutStep step)
    {
        return new LocalProbeStatus(
            LocalProbeKind.TimedOut,
            timeoutStep: step);
    }

    public static LocalProbeStatus CheckFailed(
        ReadinessFailureCode failureCode)
    {
        return new LocalProbeStatus(
            LocalProbeKind.CheckFailed,
            failureCode: failureCode);
    }
}
