/*
 * Windows audio failure categories, from denied access and busy devices through to unexpected
 * platform errors.
 */
namespace Mivatro.Windows.Platform;

internal enum WindowsAudioFailure
{
    AccessDenied = 0,
    DeviceBusy = 1,
    DeviceInvalidated = 2,
    AudioServiceUnavailable = 3,
    UnsupportedFormat = 4,
    EndpointInitializationFailed = 5,
    UnexpectedPlatformFailure = 6,
}
