/*
 * Three entry statuses; Success is 0, so an unset value reads as Success.
 */
namespace Mivatro.Application;

public enum HistoryEntryStatus
{
    Success,
    Failed,
    Cancelled
}
