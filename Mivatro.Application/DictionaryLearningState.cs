/*
 * Four learning states; Observing is 0 and so the default.
 */
namespace Mivatro.Application;

public enum DictionaryLearningState
{
    Observing,
    WaitingForComposition,
    Frozen,
    Discarded
}
