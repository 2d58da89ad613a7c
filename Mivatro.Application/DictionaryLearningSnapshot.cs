/*
 * Captures one read of the target's full text with its match, completeness, composition and
 * timing; unset fault, selection and sensitivity fields stay false or Unknown.
 */
namespace Mivatro.Application;

public sealed record DictionaryLearningSnapshot(
    DictionaryLearningReadRequest Request,
    DictionaryTargetMatch TargetMatch,
    string FullText,
    DictionaryTextCompleteness Completeness,
    DictionaryCompositionState Composition,
    TimeSpan ReadStartedAt,
    TimeSpan ReadCompletedAt,
    bool Faulted = false,
    DictionarySelectionQuality SelectionQuality = DictionarySelectionQuality.Unknown,
    DictionaryKnownState Sensitive = DictionaryKnownState.Unknown);
