/*
 * Result of reading one text context slot: its status, text, truncation flag and optional reason.
 */
namespace Mivatro.Application;

public sealed record ContextTextSlice(
    ContextSlotStatus Status,
    string Text = null,
    bool Truncated = false,
    ContextReason? Reason = null)
{
    /// <summary>
    /// Empty carries an empty string, while Unavailable leaves Text null.
    /// </summary>
    public static ContextTextSlice Empty { get; } = new(ContextSlotStatus.Empty, string.Empty);

    public static ContextTextSlice Unavailable(ContextReason reason) => new(
        ContextSlotStatus.Unavailable,
        Reason: reason);
}
