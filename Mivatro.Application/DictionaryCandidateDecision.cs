/*
 * Outcomes of judging a dictionary candidate; MissingSample is the default 0 and Eligible is 4.
 */
namespace Mivatro.Application;

public enum DictionaryCandidateDecision
{
    MissingSample,
    Blank,
    ContainsDeliveredText,
    LargeModification,
    Eligible,
    Unchanged
}
