/*
 * Keeps a seeded in-memory list of dictionary entries and serves paging, add, update and delete
 * calls against it. Each mutation changes the list only when the settable NextOperationResult
 * reports success, and the call returns that same result either way, so a caller can see a failure
 * while the data stays unchanged. Paging filters by source and by a trimmed, case-insensitive term
 * match, then orders newest first, and its cursor is the start offset written as a string. Undoing
 * a created entry checks that the entry exists and then goes through DeleteAsync. The Last-*
 * properties record the arguments of recent calls for later inspection.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class MockDictionaryService : IDictionaryService, IDictionaryReceiptDeletionService
{
    /// <summary>
    /// A fixed clock makes every CreatedAt value, and so the newest-first order, the same on each
    /// run.
    /// </summary>
    private static readonly DateTimeOffset ScenarioNow = new(2026, 7, 28, 18, 20, 0, TimeSpan.FromHours(8));
    private readonly List<DictionaryEntry> _entries = CreateEntries();

    /// <summary>
    /// AddAsync, UpdateAsync and DeleteAsync all use this value, and nothing resets it, so a
    /// failure set here affects every later mutation.
    /// </summary>
    internal DictionaryOperationResult NextOperationResult { get; set; } = DictionaryOperationResult.Success();
    internal bool FailLoads { get; set; }
    /// <summary>
    /// Set only by a successful delete, including one whose id matched no entry.
    /// </summary>
    internal Guid? LastDeletedEntryId { get; private set; }
    internal Guid? LastUpdatedEntryId { get; private set; }
    internal string? LastSubmittedTerm { get; private set; }

    public Task<DictionaryPage> GetPageAsync(
        DictionaryEntrySource source,
        string? query,
        int pageSize,
        string? cursor,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (FailLoads)
        {
            throw new InvalidOperationException("dictionary_load_failed");
        }

        // A null, empty or whitespace-only query matches every entry of the requested source.
        string? normalizedQuery = query?.Trim();
        DictionaryEntry[] filtered = _entries
            .Where(entry => entry.Source == source
                && (string.IsNullOrWhiteSpace(normalizedQuery)
                    || entry.Term.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase)))
            .OrderByDescending(entry => entry.CreatedAt)
            .ToArray();
        // A null or non-numeric cursor starts at offset 0. For 20 entries and a page size of 8,
        // the offsets 0, 8 and 16 give pages of 8, 8 and 4 entries with next cursors "8", "16" and
        // then null, because 20 is not below 20.
        int start = int.TryParse(cursor, out int parsedStart) ? parsedStart : 0;
        // A page size of zero or less is treated as 1, so each page returns at least one entry
        // while entries remain.
        DictionaryEntry[] page = filtered.Skip(start).Take(Math.Max(1, pageSize)).ToArray();
        int nextStart = start + page.Length;
        string? nextCursor = nextStart < filtered.Length
            ? nextStart.ToString(CultureInfo.InvariantCulture)
            : null;
        return Task.FromResult(new DictionaryPage(page, filtered.Length, nextCursor));
    }

    public Task<DictionaryOperationResult> AddAsync(string term, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(term);
        LastSubmittedTerm = term;
        if (NextOperationResult.Succeeded)
        {
            // Every added entry gets the same fixed id, so repeated adds share one id and a later
            // delete of that id removes all of them. The timestamp one minute past the clock makes
            // the new entry sort first.
            _entries.Add(new DictionaryEntry(
                Guid.Parse("aaaaaaaa-1111-4444-8888-aaaaaaaaaaaa"),
                term,
                DictionaryEntrySource.Manual,
                ScenarioNow.AddMinutes(1)));
        }

        return Task.FromResult(NextOperationResult);
    }

    public Task<DictionaryOperationResult> UpdateAsync(Guid entryId, string term, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(term);
        LastUpdatedEntryId = entryId;
        LastSubmittedTerm = term;
        if (NextOperationResult.Succeeded)
        {
            // An unknown id leaves the list unchanged but still returns the configured result.
            int entryIndex = _entries.FindIndex(entry => entry.Id == entryId);
            if (entryIndex >= 0)
            {
                // The record copy replaces only Term, keeping the entry's Id, Source, CreatedAt
                // and list position.
                _entries[entryIndex] = _entries[entryIndex] with { Term = term };
            }
        }

        return Task.FromResult(NextOperationResult);
    }

    public Task<DictionaryOperationResult> DeleteAsync(Guid entryId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (NextOperationResult.Succeeded)
        {
            _entries.RemoveAll(entry => entry.Id == entryId);
            LastDeletedEntryId = entryId;
        }

        return Task.FromResult(NextOperationResult);
    }

    public async Task<DictionaryUndoStatus> DeleteCreatedEntryAsync(
        AuthenticationAccountBinding account,
        Guid id,
        CancellationToken cancellationToken)
    {
        // Cancellation of the account's lifetime is checked before the call's own token.
        account.LifetimeCancellation.ThrowIfCancellationRequested();
        cancellationToken.ThrowIfCancellationRequested();
        // An id that is not found returns NotFound before any mutation, whatever
        // NextOperationResult holds.
        if (_entries.All(entry => entry.Id != id))
        {
            return DictionaryUndoStatus.NotFound;
        }

        DictionaryOperationResult result = await DeleteAsync(id, cancellationToken);
        return result.Succeeded ? DictionaryUndoStatus.Deleted : DictionaryUndoStatus.Failed;
    }

    /// <summary>
    /// ToArray copies the entries, so later adds or deletes do not change a snapshot already
    /// returned.
    /// </summary>
    internal IReadOnlyList<DictionaryEntry> SnapshotEntries(DictionaryEntrySource source)
    {
        return _entries
            .Where(entry => entry.Source == source)
            .OrderByDescending(entry => entry.CreatedAt)
            .ToArray();
    }

    private static List<DictionaryEntry> CreateEntries()
    {
        string[] manualTerms = ["Stitch", "Dashboard", "AI native", "KPI", "Model context protocol", "Google NotebookLM"];
        List<DictionaryEntry> entries = [];
        // This builds 18 entries. index / 3 gives each term three consecutive entries (indexes 0
        // to 2 get the first term, 15 to 17 the last), each index steps CreatedAt one minute back,
        // and index + 1 is written as hex into the id, so every id is unique.
        for (int index = 0; index < 18; index++)
        {
            entries.Add(new DictionaryEntry(
                Guid.Parse($"{index + 1:x8}-2222-4444-8888-{index + 1:x12}"),
                manualTerms[index / 3],
                DictionaryEntrySource.Manual,
                ScenarioNow.AddMinutes(-index)));
        }

        // These times tie with generated indexes 0 and 1. Because OrderByDescending is a stable
        // sort, the generated entries, which come earlier in the list, sort ahead of these two.
        entries.AddRange(
        [
            new DictionaryEntry(
                Guid.Parse("10000001-3333-4444-8888-100000000001"),
                "Mivatro",
                DictionaryEntrySource.Manual,
                ScenarioNow),
            new DictionaryEntry(
                Guid.Parse("10000002-3333-4444-8888-100000000002"),
                "Figma",
                DictionaryEntrySource.Manual,
                ScenarioNow.AddMinutes(-1))
        ]);
        return entries;
    }
}
