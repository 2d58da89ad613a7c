/*
 * An alias restarts the count: ForgetRequested equals DoNotSave at 1, so Timeout gets 2.
 */
namespace Mivatro.Application;

public enum HistoryOperationAbandonReason
{
    DeliveryObserverUnavailable,
    DoNotSave,
    ForgetRequested = DoNotSave,
    Timeout
}
