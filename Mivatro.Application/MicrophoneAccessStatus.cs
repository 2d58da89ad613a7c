/*
 * Describes whether the app may use the microphone, as one of five kinds created only through the
 * static factories. Allowed, Denied and SystemRestricted carry no detail. NotObserved stores its
 * reason and CheckFailed stores its failure code, and each of these two fields is null under every
 * other kind.
 */
namespace Mivatro.Application;

public sealed record MicrophoneAccessStatus
{
    public MicrophoneAccessKind Kind { get; }
    public MicrophoneAccessNotObservedReason? NotObservedReason { get; }
    public ReadinessFailureCode? FailureCode { get; }

    private MicrophoneAccessStatus(
        MicrophoneAccessKind kind,
        MicrophoneAccessNotObservedReason? notObservedReason = null,
        ReadinessFailureCode? failureCode = null)
    {
        Kind = kind;
        NotObservedReason = notObservedReason;
        FailureCode = failureCode;
    }

    /// <summary>
    /// Allowed, Denied and SystemRestricted leave both NotObservedReason and FailureCode null.
    /// </summary>
    public static MicrophoneAccessStatus Allowed()
    {
        return new MicrophoneAccessStatus(MicrophoneAccessKind.Allowed);
    }

    public static MicrophoneAccessStatus Denied()
    {
        return new MicrophoneAccessStatus(MicrophoneAccessKind.Denied);
    }

    public static MicrophoneAccessStatus SystemRestricted()
    {
        return new MicrophoneAccessStatus(MicrophoneAccessKind.SystemRestricted);
    }

    /// <summary>
    /// The only kind that sets NotObservedReason; FailureCode stays null.
    /// </summary>
    public static MicrophoneAccessStatus NotObserved(
        MicrophoneAccessNotObservedReason reason)
    {
        return new MicrophoneAccessStatus(
            MicrophoneAccessKind.NotObserved,
            notObservedReason: reason);
    }

    public static MicrophoneAccessStatus CheckFailed(
        ReadinessFailureCode failureCode)
    {
        return new MicrophoneAccessStatus(
            MicrophoneAccessKind.CheckFailed,
            failureCode: failureCode);
    }
}
