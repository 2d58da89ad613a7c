/*
 * Defines immutable result and settings records passed between the application layer and platform
 * code. Each result type has a private constructor and static factories. The factories set a Kind
 * plus only the detail fields that fit that Kind, so callers read Kind first and then the matching
 * nullable field. The microphone probe result bounds its coarse level to 0 through 14. The
 * enumeration result copies the endpoint list it is given.
 */
namespace Mivatro.Application;

public sealed record MicrophonePreferenceWriteResult
{
    /// <summary>
    /// The private constructor forces callers through Written or Failed, so FailureCode is non-null
    /// only when Kind is Failed.
    /// </summary>
    private MicrophonePreferenceWriteResult(MicrophonePreferenceWriteResultKind kind,
        PreferenceWriteFailureCode? failureCode = null)
    {
        Kind        = kind;
        FailureCode = failureCode;
    }

    public MicrophonePreferenceWriteResultKind Kind        { get; }
    public PreferenceWriteFailureCode?         FailureCode { get; }

    public static MicrophonePreferenceWriteResult Written() =>
        new(MicrophonePreferenceWriteResultKind.Written);

    public static MicrophonePreferenceWriteResult Failed(PreferenceWriteFailureCode failureCode) =>
        new(MicrophonePreferenceWriteResultKind.Failed, failureCode);
}

public sealed record CaptureEndpointInfo(
    string          Id,
    string          DisplayName,
    CaptureEndpointState State);

public sealed record CaptureDeviceEnumerationResult
{
    private CaptureDeviceEnumerationResult(
        CaptureDeviceEnumerationResultKind kind,
        IReadOnlyList<CaptureEndpointInfo>? endpoints,
        string?                             systemDefaultId,
        ReadinessFailureCode?               failureCode)
    {
        Kind            = kind;
        // Copies the endpoints into a new array before wrapping it, so later changes to the
        // caller's list do not show through. A null list, which Failed passes, becomes an empty
        // collection rather than null.
        Endpoints       = new System.Collections.ObjectModel.ReadOnlyCollection<CaptureEndpointInfo>(
            (endpoints ?? Array.Empty<CaptureEndpointInfo>()).ToArray());
        SystemDefaultId = systemDefaultId;
        FailureCode     = failureCode;
    }

    public CaptureDeviceEnumerationResultKind Kind            { get; }
    public IReadOnlyList<CaptureEndpointInfo> Endpoints       { get; }
    public string?                             SystemDefaultId { get; }
    public ReadinessFailureCode?               FailureCode     { get; }

    /// <summary>
    /// Succeeded leaves FailureCode null, and systemDefaultId is allowed to be null even on
    /// success.
    /// </summary>
    public static CaptureDeviceEnumerationResult Succeeded(
        IReadOnlyList<CaptureEndpointInfo> endpoints, string? systemDefaultId) =>
        new(CaptureDeviceEnumerationResultKind.Succeeded, endpoints, systemDefaultId, null);

    /// <summary>
    /// A failed enumeration exposes an empty Endpoints collection and a null SystemDefaultId, so
    /// callers need no null check on the list.
    /// </summary>
    public static CaptureDeviceEnumerationResult Failed(ReadinessFailureCode failureCode) =>
        new(CaptureDeviceEnumerationResultKind.Failed, null, null, failureCode);
}

public sealed record MicrophoneProbePlatformResult
{
    /// <summary>
    /// The optional parameters default to null, so each factory sets just the one detail that
    /// matches its Kind.
    /// </summary>
    private MicrophoneProbePlatformResult(
        MicrophoneProbePlatformResultKind kind,
        int? coarseMicrophoneLevel = null,
        ProbeUnavailableReason? unavailableReason = null,
        ProbeTimeoutStep? timeoutStep = null,
        ReadinessFailureCode? failureCode = null)
    {
        Kind = kind;
        CoarseMicrophoneLevel = coarseMicrophoneLevel;
        UnavailableReason     = unavailableReason;
        TimeoutStep           = timeoutStep;
        FailureCode           = failureCode;
    }

    public MicrophoneProbePlatformResultKind Kind                 { get; }
    public int?                              CoarseMicrophoneLevel { get; }
    public ProbeUnavailableReason?           UnavailableReason    { get; }
    public ProbeTimeoutStep?                 TimeoutStep          { get; }
    public ReadinessFailureCode?             FailureCode          { get; }

    public static MicrophoneProbePlatformResult Succeeded(int coarseMicrophoneLevel)
    {
        // The level must fall within 0 to 14 inclusive: 14 passes, while 15 or -1 throws
        // ArgumentOutOfRangeException before any result is built.
        ArgumentOutOfRangeException.ThrowIfLessThan(coarseMicrophoneLevel, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(coarseMicrophoneLevel, 14);
        return new(MicrophoneProbePlatformResultKind.Succeeded,
            coarseMicrophoneLevel: coarseMicrophoneLevel);
    }

    /// <summary>
    /// AccessDenied and SystemRestricted carry no extra detail, so all their optional fields stay
    /// null.
    /// </summary>
    public static MicrophoneProbePlatformResult AccessDenied() =>
        new(MicrophoneProbePlatformResultKind.AccessDenied);

    public static MicrophoneProbePlatformResult SystemRestricted() =>
        new(MicrophoneProbePlatformResultKind.SystemRestricted);

    public static MicrophoneProbePlatformResult Unavailable(ProbeUnavailableReason reason) =>
        new(MicrophoneProbePlatformResultKind.Unavailable, unavailableReason: reason);

    public static MicrophoneProbePlatformResult TimedOut(ProbeTimeoutStep step) =>
        new(MicrophoneProbePlatformResultKind.TimedOut, timeoutStep: step);

    public static MicrophoneProbePlatformResult CheckFailed(ReadinessFailureCode failureCode) =>
        new(MicrophoneProbePlatformResultKind.CheckFailed, failureCode: failureCode);
}

/// <summary>
/// As a positional record, its three durations are fixed at construction and two policies compare
/// equal when all three match.
/// </summary>
public sealed record MicrophoneProbeTimingPolicy(
    TimeSpan DeviceOpenTimeout,
    TimeSpan FirstValidFrameTimeout,
    TimeSpan LevelSamplingWindow);

/// <summary>
/// EndpointId defaults to null, so a change can be raised with only a trigger.
/// </summary>
public sealed record EnvironmentChange(ReadinessRefreshTrigger Trigger, string? EndpointId = null);
