/*
 * Sources of learned text; Voice is an alias sharing Dictation's value 1.
 */
namespace Mivatro.Application;

public enum DictionaryLearningSource
{
    Unknown,
    Dictation,
    Translation,
    CommandTextReplacement,
    Answer,
    ExternalAction,
    HistoryReinsertion,
    Rewrite,
    Tutorial,
    Voice = Dictation
}
