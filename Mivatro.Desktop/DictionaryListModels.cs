/*
 * Holds paging state for one dictionary list source and builds per-item view models that split a
 * term around a search match. The cache keeps loaded entries, the next cursor and loading and
 * error flags, and CanLoadMore gates requests for another page. The item model searches the
 * trimmed query in the term with culture-aware, case-insensitive matching and exposes the text
 * before, at and after the match.
 */
using System.Globalization;
using Mivatro.Application;

namespace Mivatro.Desktop;

internal sealed class DictionarySourcePageCache
{
    internal List<DictionaryEntry> Entries { get; } = [];
    internal int TotalCount { get; set; }
    internal string? NextCursor { get; set; }
    internal bool HasLoaded { get; set; }
    internal bool IsInitialLoading { get; set; }
    internal bool IsLoadingMore { get; set; }
    internal bool IsLoadMoreError { get; set; }
    internal bool IsError { get; set; }
    internal long? ActiveLoadGeneration { get; set; }
    /// <summary>
    /// Another page is allowed only after the first load, with nothing in flight, no load-more
    /// error, and a cursor remaining; a null cursor means the end.
    /// </summary>
    internal bool CanLoadMore => HasLoaded && !IsInitialLoading && !IsLoadingMore &&
        !IsLoadMoreError && NextCursor is not null;

    /// <summary>
    /// Returns to the never-loaded state, including clearing the active load generation.
    /// </summary>
    internal void Reset()
    {
        Entries.Clear();
        TotalCount = 0;
        NextCursor = null;
        HasLoaded = false;
        IsInitialLoading = false;
        IsLoadingMore = false;
        IsLoadMoreError = false;
        IsError = false;
        ActiveLoadGeneration = null;
    }
}

internal sealed class DictionaryItemViewModel
{
    internal DictionaryItemViewModel(DictionaryEntry entry, string query)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        var normalized = query?.Trim();
        var matchLength = 0;
        // A null, empty or whitespace-only query trims to empty and gives index -1, leaving the
        // whole term in Prefix.
        var index = string.IsNullOrEmpty(normalized)
            ? -1
            : CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                entry.Term, normalized, CompareOptions.IgnoreCase, out matchLength);
        if (index < 0)
        {
            Prefix = entry.Term;
            Match = string.Empty;
            Suffix = string.Empty;
            return;
        }
        // For example, term "Hello" with query " LL " finds index 2 and length 2, giving "He",
        // "ll" and "o".
        Prefix = entry.Term[..index];
        // Slices by the matched span's length, so Match covers the term's characters at the found index.
        Match = entry.Term.Substring(index, matchLength);
        Suffix = entry.Term[(index + matchLength)..];
    }

    internal DictionaryEntry Entry { get; }
    public Guid Id => Entry.Id;
    public string Prefix { get; }
    public string Match { get; }
    public string Suffix { get; }
    public string Term => Entry.Term;
}
