/*
 * Describes a finished learning episode and one state step's outcome, which may carry a
 * settlement, ask for a read, or report a timer change.
 */
namespace Mivatro.Application;

public sealed record DictionaryLearningSettlement(
    string OriginalText,
    string CorrectedText,
    DictionaryLearningEndReason Reason,
    DictionaryObservationIdentity? ObservationIdentity = null,
    long SampleSequence = 0,
    string PolicyRevision = DictionaryLearningPolicy.Revision);

public sealed record DictionaryLearningTransition(
    DictionaryLearningSettlement? Settlement = null,
    bool RequestRead = false,
    bool TimerChanged = false);
