/*
 * Bit flags that combine, e.g. HorizontalMarginReduced | WorkAreaNarrowerThanPanel = 5.
 */
namespace Mivatro.Windows.Platform;

[Flags]
public enum IslandPlacementDiagnostic
{
    None = 0,
    HorizontalMarginReduced = 1,
    VerticalMarginReduced = 2,
    WorkAreaNarrowerThanPanel = 4,
    WorkAreaShorterThanPanel = 8,
}
