/*
 * Positional record holding a total alongside added, skipped and failed counts.
 */
namespace Mivatro.Application;

public sealed record TypelessDictionaryImportSummary(
    int Total,
    int Added,
    int Skipped,
    int Failed);
