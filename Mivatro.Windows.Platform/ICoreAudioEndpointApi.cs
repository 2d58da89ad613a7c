/*
 * Returns a raw inventory of capture devices from a single enumeration call.
 */
namespace Mivatro.Windows.Platform;

internal interface ICoreAudioEndpointApi
{
    RawCaptureDeviceInventory EnumerateCaptureDevices();
}
