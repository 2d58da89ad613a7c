/*
 * Positional record pairing a processed count with the total count.
 */
namespace Mivatro.Application;

public sealed record TypelessDictionaryImportProgress(int Processed, int Total);
