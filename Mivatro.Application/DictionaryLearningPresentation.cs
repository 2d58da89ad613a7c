/*
 * Records here describe a learning disclosure state and the entries created by automatic matching,
 * including terms skipped as duplicates. The sink below never shows anything to the user.
 */
using System.Collections.Immutable;

namespace Mivatro.Application;

public sealed record DictionaryLearningDisclosureStatus(bool Confirmed, bool Deferred, string? Revision);

public sealed record DictionaryAutomaticEntry(
    Guid Id,
    string Term,
    DictionaryEntrySource Source,
    DateTimeOffset CreatedAt);

public sealed record DictionaryAutomaticResult(
    bool Matched,
    IReadOnlyList<DictionaryAutomaticEntry> CreatedEntries,
    IReadOnlyList<string> DuplicateTerms);

public sealed class NullDictionaryLearningPresentationSink : IDictionaryLearningPresentationSink
{
    public bool TryPublishAutoAdded(
        AuthenticationAccountBinding account,
        IReadOnlyList<DictionaryAutomaticEntry> entries,
        Func<CancellationToken, Task<DictionaryUndoResult>> undo)
    {
        // Always reports that nothing was published, and the undo callback is never invoked or
        // stored.
        return false;
    }
}
