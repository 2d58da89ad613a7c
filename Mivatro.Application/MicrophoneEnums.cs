/*
 * Declares int-backed enumerations for microphone access, probe results and their reasons, device
 * selection, readiness blockers and refresh triggers, and runtime capture failures. Many of these
 * enums repeat member names but are distinct types whose numbers differ. For example, DeviceBusy
 * is 3 in MicrophoneAccessNotObservedReason but 0 in ProbeUnavailableReason. Moving a reason
 * between types therefore needs an explicit mapping; a cast keeps the number and changes the
 * meaning.
 */
namespace Mivatro.Application;

public enum LocalProbeKind
{
    NotRun,
    Succeeded,
    AccessDenied,
    Unavailable,
    TimedOut,
    CheckFailed
}

public enum MicrophoneAccessKind
{
    Allowed,
    Denied,
    SystemRestricted,
    NotObserved,
    CheckFailed,
    /// <summary>
    /// Permitted and Available both equal Allowed, 0, which is also the default value.
    /// </summary>
    Permitted = Allowed,
    Available = Allowed
}

public enum MicrophoneAccessNotObservedReason
{
    NoCaptureDevice,
    NoActiveDevice,
    DeviceSelectionRequired,
    DeviceBusy,
    DeviceInvalidated,
    AudioServiceUnavailable,
    UnsupportedFormat,
    EndpointInitializationFailed,
    ProbeTimedOut,
    DeviceEnumerationFailed,
    DeviceTopologyChanged
}

public enum MicrophonePreferenceWriteResultKind
{
    Written,
    Failed
}

public enum MicrophoneProbePlatformResultKind
{
    Succeeded,
    AccessDenied,
    SystemRestricted,
    Unavailable,
    TimedOut,
    CheckFailed
}

public enum MicrophoneSelectionKind
{
    SystemDefault,
    Endpoint
}

public enum ProbeNotRunReason
{
    SystemRestricted,
    NoCaptureDevice,
    NoActiveDevice,
    DeviceSelectionRequired,
    DeviceEnumerationFailed,
    PassiveRefreshAfterDeviceChange
}

public enum ProbeTimeoutStep
{
    DeviceOpen,
    FirstValidFrame,
    OverallProbe
}

public enum ProbeUnavailableReason
{
    DeviceBusy,
    DeviceInvalidated,
    EndpointInactive,
    AudioServiceUnavailable,
    UnsupportedFormat,
    EndpointInitializationFailed
}

public enum ReadinessBlocker
{
    SystemRestricted,
    AccessDenied,
    DevicesMissing,
    DevicesUnavailable,
    DeviceSelectionRequired,
    ProbeUnavailable,
    ProbeTimedOut,
    CheckFailed,
    NoCandidate,
    Unknown,
    /// <summary>
    /// ExactSelectionFailed is last, at 10, so inserting members above it would shift its number.
    /// </summary>
    ExactSelectionFailed
}

public enum ReadinessFailureCode
{
    DeviceEnumerationFailed,
    ProbeActivationFailed,
    ProbeReadFailed,
    InvalidCaptureFrame,
    UnexpectedPlatformFailure
}

public enum ReadinessRefreshFailureKind
{
    OverallTimedOut,
    CheckFailed
}

public enum ReadinessRefreshTrigger
{
    ApplicationActivated,
    DeviceAdded,
    DeviceRemoved,
    DeviceStateChanged,
    DefaultDeviceChanged,
    PowerResumed,
    SessionChanged,
    RemoteSessionChanged
}

public enum RuntimeCapabilityFailure
{
    AccessDenied,
    DeviceInvalidated,
    DeviceBusy,
    AudioServiceUnavailable,
    UnsupportedFormat,
    EndpointInitializationFailed
}

public enum SelectionFallbackReason
{
    /// <summary>
    /// There is only one member, so every in-range value of this type is SavedEndpointUnavailable,
    /// 0.
    /// </summary>
    SavedEndpointUnavailable
}
