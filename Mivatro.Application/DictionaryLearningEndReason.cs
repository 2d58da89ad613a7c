/*
 * Reasons a dictionary learning pass ends. None is the default 0, and the rest take implicit
 * values in order, ending with Shutdown at 15.
 */
namespace Mivatro.Application;

public enum DictionaryLearningEndReason
{
    None,
    AdmissionRejected,
    NoCandidate,
    Timer,
    TargetChanged,
    Cleared,
    EnterRelatedChange,
    LargeChangeWithKey,
    IncompleteText,
    UntrustedBaseline,
    ObservationFault,
    ImeConfirmationTimeout,
    CompositionTargetLost,
    Superseded,
    AccountChanged,
    Shutdown
}
