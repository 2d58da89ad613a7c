namespace Mivatro.Windows.Platform;

/// <summary>
/// The foreground window probe: its kind, its native identity, and the process image and version.
/// </summary>
internal sealed record WindowsTextDeliveryTargetProbeResult(
    WindowsTextDeliveryTargetProbeKind Kind,
    WindowsTextDeliveryNativeTarget Target,
    string ProcessImagePath,
    Version? Version)
{
    internal static WindowsTextDeliveryTargetProbeResult Unavailable { get; } =
        new(WindowsTextDeliveryTargetProbeKind.Unavailable, default, string.Empty, null);
}
