namespace Mivatro.Application;

/// <summary>
/// Why recording devices exist but none can be used.
/// </summary>
public enum CaptureDeviceUnavailableReason
{
    NoActiveDevice
}
