/*
 * Holds the result of a capture device check as one of four kinds, built only through the static
 * factories because the constructor is private. Each factory sets Kind and only the fields that
 * kind uses, so callers should read Kind first and expect the other fields to be null. The
 * constructor copies the device list into a read-only wrapper, so later changes to the caller's
 * list do not show through.
 */
using System.Collections.ObjectModel;

namespace Mivatro.Application;

public sealed record CaptureDevicesStatus
{
    public CaptureDevicesKind Kind { get; }
    public IReadOnlyList<MicrophoneDevice> ActiveDevices { get; }
    public string? SystemDefaultId { get; }
    public CaptureDeviceUnavailableReason? UnavailableReason { get; }
    public ReadinessFailureCode? FailureCode { get; }

    private CaptureDevicesStatus(
        CaptureDevicesKind kind,
        IReadOnlyList<MicrophoneDevice>? activeDevices = null,
        string? systemDefaultId = null,
        CaptureDeviceUnavailableReason? unavailableReason = null,
        ReadinessFailureCode? failureCode = null)
    {
        Kind = kind;
        // ToArray takes a snapshot of the caller's list, and a null list becomes an empty one, so
        // ActiveDevices is never null, even for Missing or CheckFailed.
        ActiveDevices = new ReadOnlyCollection<MicrophoneDevice>(
            (activeDevices ?? []).ToArray());
        SystemDefaultId = systemDefaultId;
        UnavailableReason = unavailableReason;
        FailureCode = failureCode;
    }

    /// <summary>
    /// The only factory that fills ActiveDevices and SystemDefaultId; every other kind leaves the
    /// list empty and the default ID null.
    /// </summary>
    public static CaptureDevicesStatus Available(
        IReadOnlyList<MicrophoneDevice> activeDevices,
        string systemDefaultId)
    {
        return new CaptureDevicesStatus(
            CaptureDevicesKind.Available,
            activeDevices,
            systemDefaultId);
    }

    public static CaptureDevicesStatus Missing()
    {
        return new CaptureDevicesStatus(CaptureDevicesKind.Missing);
    }

    /// <summary>
    /// Only the reason is kept; the device list stays empty and SystemDefaultId stays null.
    /// </summary>
    public static CaptureDevicesStatus Unavailable(
        CaptureDeviceUnavailableReason reason)
    {
        return new CaptureDevicesStatus(
            CaptureDevicesKind.Unavailable,
            unavailableReason: reason);
    }

    public static CaptureDevicesStatus CheckFailed(
        ReadinessFailureCode failureCode)
    {
        return new CaptureDevicesStatus(
            CaptureDevicesKind.CheckFailed,
            failureCode: failureCode);
    }
}
