using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// One read of a text field: its text (null when unreadable), how complete it is, the selection
/// in UTF-16 offsets when it was read, and when the read started and ended on the monotonic clock
/// of WindowsDictionaryTextReader.Now.
/// </summary>
internal sealed record DictionaryFieldRead(
    string? Text,
    DictionaryTextCompleteness Completeness,
    DictionaryCompositionState Composition,
    DictionaryKnownState Sensitive,
    int? SelectionStart,
    int? SelectionLength,
    string Method,
    TimeSpan StartedAt,
    TimeSpan CompletedAt);
