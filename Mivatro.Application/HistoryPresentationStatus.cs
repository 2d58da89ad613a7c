/*
 * Seven presentation statuses; Success is 0 and so the default.
 */
namespace Mivatro.Application;

public enum HistoryPresentationStatus
{
    Success,
    Cancelled,
    Failed,
    Interrupted,
    DeliveryUnknown,
    RetryNeedsReview,
    NoOperation
}
