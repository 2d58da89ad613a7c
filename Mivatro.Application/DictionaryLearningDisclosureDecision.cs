/*
 * Two decisions; Confirmed is 0, so default(DictionaryLearningDisclosureDecision) is Confirmed.
 */
namespace Mivatro.Application;

public enum DictionaryLearningDisclosureDecision
{
    Confirmed,
    Later
}
