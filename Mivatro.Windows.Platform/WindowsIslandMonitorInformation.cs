namespace Mivatro.Windows.Platform;

/// <summary>
/// The parts of the native MONITORINFOEX the overlay uses.
/// </summary>
internal readonly record struct WindowsIslandMonitorInformation(
    IslandPixelRect MonitorArea,
    IslandPixelRect WorkArea,
    bool IsPrimary,
    string DeviceName);
