namespace Mivatro.Application;

/// <summary>Why one native cursor read (setup, before, after, selected) gave no trusted text.</summary>
public enum ContextReadIssue
{
    NotAttempted,
    None,
    Null,
    Provider,
    Deadline,
    Budget,
    TextPattern,
    Range,
    Selection,
    Scope,
    Changed,
    Nondisjoint,
    Maximum,
    Prefix,
    Omitted,
    Order,
    PrefixMismatch,
    OmittedMismatch
}
