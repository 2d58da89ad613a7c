/*
 * Three retry states; Idle is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryRetryState
{
    Idle,
    Running,
    Cancelling
}
