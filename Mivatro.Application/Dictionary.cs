/*
 * Immutable records for one dictionary term and for a page of terms with a total and optional next
 * cursor.
 */
using System.Threading.Channels;

namespace Mivatro.Application;

public sealed record DictionaryEntry(Guid Id, string Term, DictionaryEntrySource Source, DateTimeOffset CreatedAt);

public sealed record DictionaryPage(
    IReadOnlyList<DictionaryEntry> Entries,
    int TotalCount,
    string? NextCursor);
