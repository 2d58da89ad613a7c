/*
 * Outcomes of the foreground target probe: unavailable, copy-only, or a delivery candidate.
 */
namespace Mivatro.Windows.Platform;

internal enum WindowsTextDeliveryTargetProbeKind
{
    Unavailable = 0,
    CopyOnly = 1,
    Candidate = 2,
}
