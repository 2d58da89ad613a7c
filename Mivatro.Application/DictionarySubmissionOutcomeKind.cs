/*
 * Submission outcomes; Added is 0, so an unset value reads as Added.
 */
namespace Mivatro.Application;

public enum DictionarySubmissionOutcomeKind
{
    Added,
    DuplicateOnly,
    NoMatch,
    Rejected,
    ResultUnknown,
    Superseded,
    AccountChanged,
    Shutdown
}
