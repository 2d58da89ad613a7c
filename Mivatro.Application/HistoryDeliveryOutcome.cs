/*
 * Seven delivery outcomes, from InsertedConfirmed at 0 to NotApplicable at 6.
 */
namespace Mivatro.Application;

public enum HistoryDeliveryOutcome
{
    InsertedConfirmed,
    DispatchedUnverified,
    CopiedToClipboard,
    CopyFailed,
    EmptyTranscript,
    DeliveryObservationUnavailable,
    NotApplicable
}
