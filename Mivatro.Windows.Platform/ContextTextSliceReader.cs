using System.Runtime.InteropServices;
using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// A text slice on one side of the cursor, with the issue that stopped its read.
/// </summary>
internal sealed record ContextTextSliceRead(ContextTextSlice Slice, ContextReadIssue Issue);

/// <summary>
/// Reads up to a limit of text beside the cursor. Text over the limit is cut on the far side (the
/// start of the text before the cursor, the end of the text after it), and a range that stopped
/// short of the field's edge counts as truncated.
/// </summary>
internal static class ContextTextSliceReader
{
    internal static ContextTextSliceRead Read(
        Func<int, string?> read,
        int limit,
        bool keepEnd,
        bool cutAtFieldEdge,
        Func<bool> expired)
    {
        if (expired()) return new(ContextTextSlice.Unavailable(ContextReason.TimedOut), ContextReadIssue.Deadline);
        string? text;
        try
        {
            text = read(limit);
        }
        catch (COMException)
        {
            return new(ContextTextSlice.Unavailable(ContextReason.Cancelled), ContextReadIssue.Provider);
        }
        if (text is null || expired())
            return expired()
                ? new(ContextTextSlice.Unavailable(ContextReason.TimedOut), ContextReadIssue.Deadline)
                : new(ContextTextSlice.Unavailable(ContextReason.Cancelled), ContextReadIssue.Null);
        var truncated = cutAtFieldEdge || text.Length > limit;
        if (text.Length > limit) text = keepEnd ? text[^limit..] : text[..limit];
        return new(text.Length == 0 && !truncated
            ? ContextTextSlice.Empty
            : new ContextTextSlice(text.Length == 0 ? ContextSlotStatus.Empty : ContextSlotStatus.Success, text, truncated),
            ContextReadIssue.None);
    }
}
