/*
 * Bit flags for window environment changes; for example, Dpi | WorkArea = 5.
 */
namespace Mivatro.Windows.Platform;

[Flags]
public enum IslandWindowEnvironmentChange
{
    None = 0,
    Dpi = 1,
    DisplayTopology = 2,
    WorkArea = 4,
    ForceCursorMonitor = 8,
}
