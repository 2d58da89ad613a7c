/*
 * Four audio states; Writing is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryAudioState
{
    Writing,
    Ready,
    Unavailable,
    DeletePending
}
