/*
 * Three observation states; Pending is the default 0.
 */
namespace Mivatro.Application;

public enum HistoryDeliveryObservationState
{
    Pending,
    Observed,
    DeliveryObservationUnavailable
}
