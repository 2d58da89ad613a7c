/*
 * IPC message kinds with explicit, non-contiguous numbers; keep each value as written.
 */
namespace Mivatro.Windows.Platform;

internal enum ContextIpcKind
{
    Ready = 0,
    Read = 1,
    Result = 2,
    CancelRead = 3,
    ReadEnded = 4,
    Exit = 8,
    StageEnded = 11,
}
