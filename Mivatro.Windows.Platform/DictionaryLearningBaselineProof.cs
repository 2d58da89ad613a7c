using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Decides whether a field read after a paste can serve as the learning baseline: the text the
/// user starts correcting from. The read must have started after the write and must show the
/// pasted text where it was put; outcome names the first thing that failed.
/// </summary>
internal static class DictionaryLearningBaselineProof
{
    /// <summary>
    /// The after text must equal the before text with its selection replaced by the paste.
    /// </summary>
    internal static DictionaryLearningBaseline? Capture(
        DictionaryFieldRead? before,
        DictionaryFieldRead after,
        string pasted,
        TimeSpan writeStarted,
        ref DiagnosticDeliveryResult outcome)
    {
        if (before?.Text is not { } old)
            return Fail(DiagnosticDeliveryResult.LearningOldTextUnavailable, ref outcome);
        if (before.Completeness != DictionaryTextCompleteness.Complete)
            return Fail(DiagnosticDeliveryResult.LearningOldTextIncomplete, ref outcome);
        if (before.SelectionStart is not { } start || before.SelectionLength is not { } length || start + length > old.Length)
            return Fail(DiagnosticDeliveryResult.LearningOldSelectionUnavailable, ref outcome);
        if (!Readable(after, writeStarted, ref outcome)) return null;
        var expected = string.Concat(old.AsSpan(0, start), pasted, old.AsSpan(start + length));
        return string.Equals(after.Text, expected, StringComparison.Ordinal)
            ? Captured(after, ref outcome)
            : Fail(DiagnosticDeliveryResult.LearningUnsupportedMutation, ref outcome);
    }

    /// <summary>
    /// With the input fence covering the interval from write start to read start, no other input
    /// reached the field, so the paste sitting before the caret (or selected) is enough proof.
    /// </summary>
    internal static DictionaryLearningBaseline? CapturePostInsertion(
        DictionaryFieldRead? before,
        DictionaryFieldRead after,
        string pasted,
        TimeSpan writeStarted,
        bool fenceCovered,
        ref DiagnosticDeliveryResult outcome)
    {
        if (!fenceCovered) return Fail(DiagnosticDeliveryResult.LearningConcurrentEdit, ref outcome);
        if (!Readable(after, writeStarted, ref outcome)) return null;
        var text = after.Text!;
        var caret = after.SelectionStart!.Value;
        var length = after.SelectionLength!.Value;
        var inserted = length == 0
            ? caret >= pasted.Length && string.CompareOrdinal(text, caret - pasted.Length, pasted, 0, pasted.Length) == 0
            : length == pasted.Length && caret + length <= text.Length && string.CompareOrdinal(text, caret, pasted, 0, length) == 0;
        if (!inserted) return Fail(DiagnosticDeliveryResult.LearningUnsupportedMutation, ref outcome);
        return before is { Text: not null, Completeness: DictionaryTextCompleteness.Complete, SelectionStart: not null }
            ? Capture(before, after, pasted, writeStarted, ref outcome)
            : Captured(after, ref outcome);
    }

    private static bool Readable(DictionaryFieldRead after, TimeSpan writeStarted, ref DiagnosticDeliveryResult outcome)
    {
        outcome = after.Text is null ? DiagnosticDeliveryResult.LearningNewTextUnavailable
            : after.Completeness != DictionaryTextCompleteness.Complete ? DiagnosticDeliveryResult.LearningNewTextIncomplete
            : after.SelectionStart is null || after.SelectionLength is null ? DiagnosticDeliveryResult.LearningNewSelectionUnavailable
            : after.StartedAt < writeStarted ? DiagnosticDeliveryResult.LearningUnsupportedMutation
            : outcome;
        return after.Text is not null && after.Completeness == DictionaryTextCompleteness.Complete &&
               after.SelectionStart is not null && after.SelectionLength is not null && after.StartedAt >= writeStarted;
    }

    private static DictionaryLearningBaseline Captured(DictionaryFieldRead after, ref DiagnosticDeliveryResult outcome)
    {
        outcome = DiagnosticDeliveryResult.LearningBaselineCaptured;
        return new DictionaryLearningBaseline(after.Text!, after.Completeness, true, after.StartedAt, after.CompletedAt,
            DictionarySelectionQuality.Available, after.Sensitive);
    }

    private static DictionaryLearningBaseline? Fail(DiagnosticDeliveryResult result, ref DiagnosticDeliveryResult outcome)
    {
        outcome = result;
        return null;
    }
}
