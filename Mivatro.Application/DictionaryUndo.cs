/*
 * Reports per-entry undo outcomes for one receipt.
 */
namespace Mivatro.Application;

public sealed record DictionaryUndoEntryResult(
    Guid Id,
    DictionaryUndoStatus Status);

public sealed record DictionaryUndoResult(
    Guid ReceiptId,
    IReadOnlyList<DictionaryUndoEntryResult> Entries)
{
    /// <summary>
    /// An empty list gives false; otherwise an entry already missing counts as removed.
    /// </summary>
    public bool AllRemoved => Entries.Count > 0
        && Entries.All(item => item.Status is
            DictionaryUndoStatus.Removed or DictionaryUndoStatus.AlreadyMissing);
}
