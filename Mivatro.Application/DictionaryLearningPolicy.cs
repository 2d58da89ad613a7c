/*
 * Holds the dictionary-learning timing constants, the key filter and the rule that decides whether
 * a corrected text sample is worth learning from its original.
 */
namespace Mivatro.Application;

public static class DictionaryLearningPolicy
{
    public const string Revision = "windows-dictionary-raw-fulltext-2026-09-17";

    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(1000);
    public static readonly TimeSpan KeyDebounce = TimeSpan.FromMilliseconds(100);
    public static readonly TimeSpan ObservationInterval = TimeSpan.FromMilliseconds(15000);

    /// <summary>
    /// One-character names pass only for uppercase A–Z, digits and the listed punctuation; longer
    /// names pass only for Enter, Tab, Space or Delete, so "a" and "F1" return false.
    /// </summary>
    public static bool IsInterestedKey(string keyName)
        => keyName.Length == 1
            ? keyName[0] is >= 'A' and <= 'Z'
                or >= '0' and <= '9'
                or ';' or '=' or ',' or '-'
                or '.' or '/' or '`' or '['
                or '\\' or ']' or '\''
            : keyName is "Enter" or "Tab" or "Space" or "Delete";

    /// <summary>
    /// Checked in order: null gives MissingSample, empty gives Blank, then only an ordinal,
    /// case-sensitive difference such as "Teh" versus "The" gives Eligible.
    /// </summary>
    public static DictionaryCandidateDecision Evaluate(string original, string? corrected)
    {
        if (corrected is null)
            return DictionaryCandidateDecision.MissingSample;
        if (corrected.Length == 0)
            return DictionaryCandidateDecision.Blank;

        return !string.Equals(original, corrected, StringComparison.Ordinal)
            ? DictionaryCandidateDecision.Eligible
            : DictionaryCandidateDecision.Unchanged;
    }
}
