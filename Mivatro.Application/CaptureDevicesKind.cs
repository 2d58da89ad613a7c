namespace Mivatro.Application;

/// <summary>
/// Outcome of listing the recording devices; only Available carries devices.
/// </summary>
public enum CaptureDevicesKind
{
    Available,
    Missing,
    Unavailable,
    CheckFailed,
    Devices = Available,
    Loaded = Available,
    Empty = Missing
}
