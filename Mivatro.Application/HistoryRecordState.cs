/*
 * Four record states; Provisional is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryRecordState
{
    Provisional,
    AwaitingDelivery,
    Visible,
    DeletePending
}
