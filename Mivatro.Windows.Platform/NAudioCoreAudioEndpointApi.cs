/*
 * Builds a snapshot of every capture endpoint Windows reports, whatever its state, plus the ID of
 * the default multimedia capture device. Each native device object is copied into plain records
 * and disposed straight away, so callers hold no COM resources.
 */
using NAudio.CoreAudioApi;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

internal sealed record RawCaptureEndpoint(
    string Id,
    string DisplayName,
    CaptureEndpointState State);

internal sealed record RawCaptureDeviceInventory(
    IReadOnlyList<RawCaptureEndpoint> Endpoints,
    string? SystemDefaultId);

internal sealed class NAudioCoreAudioEndpointApi : ICoreAudioEndpointApi
{
    public RawCaptureDeviceInventory EnumerateCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        // DeviceState.All includes disabled, missing and unplugged endpoints, and the normalizer
        // sorts these by state.
        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.All);
        var endpoints = new List<RawCaptureEndpoint>(devices.Count);
        for (var index = 0; index < devices.Count; index++)
        {
            using var device = devices[index];
            endpoints.Add(new RawCaptureEndpoint(
                device.ID,
                device.FriendlyName,
                CaptureEndpointStateNormalizer.Normalize(device.State)));
        }

        string? systemDefaultId = null;
        // The check comes first so a machine with no default capture device reports a null ID
        // instead of failing.
        if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            systemDefaultId = defaultDevice.ID;
        }

        return new RawCaptureDeviceInventory(endpoints, systemDefaultId);
    }
}

internal static class CaptureEndpointStateNormalizer
{
    /// <summary>
    /// Flags are tested in priority order, Active then Disabled then NotPresent, so a state with
    /// only the Unplugged flag maps to Invalid.
    /// </summary>
    public static CaptureEndpointState Normalize(DeviceState state) => (state & DeviceState.Active) != 0
        ? CaptureEndpointState.Active
        : (state & DeviceState.Disabled) != 0
            ? CaptureEndpointState.Disabled
            : (state & DeviceState.NotPresent) != 0
                ? CaptureEndpointState.Missing
                : CaptureEndpointState.Invalid;
}
