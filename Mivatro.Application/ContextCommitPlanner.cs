/*
 * Defines the material a context capture produces and the checks that material must pass. Each
 * capture stage yields a ContextStageResult whose optional fields carry only what that stage read.
 * ContextMaterialSnapshot holds one full set of slots, and Empty marks every slot as not
 * attempted. ContextPublication pairs a snapshot with a material version and flags.
 * ContextStageRules validates values against a stage and a timing window, and builds page material
 * from a title and a raw URL.
 */
using System.Text;

namespace Mivatro.Application;

public sealed record ContextCursorMaterial(ContextSourceOrigin Origin, ContextValue Before, ContextValue After, ContextSelectionState SelectionState, ContextValue Selected)
{
    /// <summary>
    /// Counts as reliable when either side of the cursor was read or the selection state is known,
    /// even if Selected itself is missing.
    /// </summary>
    public bool Reliable => Before.Reliable || After.Reliable || SelectionState != ContextSelectionState.Unknown;
}

public sealed record ContextMaterialSnapshot(long SnapshotElapsedMilliseconds, ContextApplicationMaterial? App, ContextValue WindowTitle, ContextPageMaterial Page, ContextCursorMaterial? Cursor, ContextValue ControlName, ContextSourceFailure CursorFailure = ContextSourceFailure.NotAttempted)
{
    /// <summary>
    /// A non-null App or Cursor counts on its own, whatever the reliability of the values inside
    /// it; the other slots count only when reliable.
    /// </summary>
    public bool HasReliableMaterial => App is not null || Cursor is not null || new[]
        {
            WindowTitle, Page.Title, Page.Domain, ControlName
        }.Any(v => v.Reliable);

    public static ContextMaterialSnapshot Empty { get; } = new(
        0,
        null,
        ContextValue.Missing(ContextSourceFailure.NotAttempted),
        new ContextPageMaterial(
            ContextValue.Missing(ContextSourceFailure.NotAttempted),
            ContextValue.Missing(ContextSourceFailure.NotAttempted)),
        null,
        ContextValue.Missing(ContextSourceFailure.NotAttempted),
        ContextSourceFailure.NotAttempted);
}
public sealed record ContextStageResult(
    ContextCaptureStage Stage,
    long CapturedElapsedMilliseconds,
    ContextApplicationMaterial? App = null,
    ContextValue? WindowTitle = null,
    ContextPageMaterial? Page = null,
    ContextCursorMaterial? Cursor = null,
    ContextValue? ControlName = null,
    ContextSourceFailure? CursorFailure = null,
    ContextCursorReadDetails? CursorRead = null,
    ContextPageReadDetails? PageRead = null);

public static class ContextStageRules
{
    /// <summary>
    /// Throws on invalid input instead of substituting a replacement character, so unpaired
    /// surrogates surface as EncoderFallbackException.
    /// </summary>
    static readonly UTF8Encoding Strict = new(false, true);

    /// <summary>
    /// Returns false for text with an unpaired surrogate, such as a lone high surrogate, because
    /// strict UTF-8 cannot encode it.
    /// </summary>
    public static bool Unicode(string text)
    {
        try
        {
            _ = Strict.GetByteCount(text);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    public static bool OriginValid(
        ContextSourceOrigin? origin,
        ContextCaptureStage stage,
        long captured,
        long now)
    {
        // Requires the origin's stage to match and the timestamps to be ordered as 0 <= origin
        // time <= captured <= now, with now at most 86,400,000 ms; for example, origin 50 with
        // captured 40 fails.
        return origin is not null &&
               origin.CaptureStage == stage &&
               origin.CapturedElapsedMilliseconds >= 0 &&
               origin.CapturedElapsedMilliseconds <= captured &&
               captured <= now &&
               now <= 86_400_000;
    }

    public static bool Valid(ContextValue value, int units, ContextCaptureStage stage, long captured, long now)
    {
        if (!value.Reliable)
            return false;

        var text = value.Text;

        if (text is null)
            return false;

        if (!Unicode(text))
            return false;

        // units counts UTF-16 code units, so a surrogate pair uses two; with units 4, "abcde"
        // fails.
        if (text.Length > units)
            return false;

        // An Empty slot must carry zero-length, untruncated text, while any other status needs at
        // least one character.
        if (value.Status == ContextSlotStatus.Empty)
        {
            if (text.Length != 0 || value.Truncated)
                return false;
        }
        else
        {
            if (text.Length <= 0)
                return false;
        }

        return OriginValid(value.Origin, stage, captured, now);
    }
    public static ContextPageMaterial Page(string title, string rawUrl, ContextSourceOrigin origin)
    {
        var pageTitle = ContextValue.Read(title, 2048, origin);

        // An empty URL is read as having no domain rather than as a failure, so the domain value
        // keeps the origin.
        if (rawUrl == "")
        {
            return new ContextPageMaterial(
                pageTitle,
                ContextValue.Read("", 253, origin)
            );
        }

        // Relative URLs and schemes other than http and https, such as file, yield Unsupported
        // instead of a domain.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            return new ContextPageMaterial(
                pageTitle,
                ContextValue.Missing(ContextSourceFailure.Unsupported)
            );
        }

        var host = uri.IdnHost.ToLowerInvariant();

        return new ContextPageMaterial(
            pageTitle,
            host.Length <= 253
                ? ContextValue.Read(host, 253, origin)
                : ContextValue.Missing(ContextSourceFailure.BudgetExhausted)
        );
    }
}

public sealed record ContextPublication(
    long MaterialVersion,
    ContextCaptureStage? CompletedStage,
    ContextMaterialSnapshot Snapshot,
    bool Frozen,
    bool Clear,
    bool Released);
