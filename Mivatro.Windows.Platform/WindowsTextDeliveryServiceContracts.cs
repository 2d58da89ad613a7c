/*
 * Declares the contracts the Windows text delivery code uses for target windows and the clipboard,
 * along with small result types. Capture, revalidation, native target lookup and release work per
 * delivery identity. Several interface members have default bodies, so implementers may omit them.
 * WindowsTextDeliveryNativeTarget compares two window snapshots and treats unset fields as
 * unknown.
 */
using Mivatro.Application;
using Mivatro.Domain;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Windows.Platform;

internal interface IWindowsTextDeliveryTargetService
{
    void Initialize();

    void Cleanup();

    TextDeliveryTargetCaptureResult Capture(TextDeliveryOperationContext context, CancellationToken cancellationToken);

    bool Revalidate(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, CancellationToken cancellationToken);

    TextDeliveryPostValidationResult Validate(TextDeliveryOperationContext context, TextDeliveryTargetSnapshot target, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken);

    bool TryGetNativeTarget(TextDeliveryIdentity identity, out WindowsTextDeliveryNativeTarget target);

    void Release(TextDeliveryIdentity identity);

    /// <summary>
    /// The default does nothing, so implementations that do not track write start need no body.
    /// </summary>
    void MarkWriteStarted(TextDeliveryIdentity identity) { }

    /// <summary>
    /// The default returns null: no learning evidence for the identity.
    /// </summary>
    DictionaryLearningDeliveryEvidence? TakeLearningEvidence(TextDeliveryIdentity identity) => null;

    /// <summary>
    /// The default ignores the mode and calls the three-argument Revalidate, so the mode only has
    /// an effect in implementations that override this overload.
    /// </summary>
    bool Revalidate(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        CancellationToken cancellationToken,
        TextDeliveryRevalidationMode mode) => Revalidate(context, target, cancellationToken);

    /// <summary>
    /// The default wraps Validate's result with the fixed labels "legacy" and "legacy-result".
    /// </summary>
    TextDeliveryPostValidationEvidence ValidateEvidence(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        TextDeliveryClipboardLease clipboard,
        CancellationToken cancellationToken) =>
        new(
            Validate(context, target, clipboard, cancellationToken),
            "legacy",
            "legacy-result");
}

internal interface IWindowsTextDeliveryClipboardService
{
    void Initialize();

    void Cleanup();

    TextDeliveryClipboardPreparationResult Prepare(
        TextDeliveryOperationContext context,
        TextDeliveryTargetSnapshot target,
        Func<bool> tryBeginMutation,
        CancellationToken cancellationToken);

    bool Restore(TextDeliveryOperationContext context, TextDeliveryClipboardLease clipboard, CancellationToken cancellationToken);

    bool CopyCanonical(TextDeliveryOperationContext context, CancellationToken cancellationToken);

    bool TryGetTemporarySequence(TextDeliveryIdentity identity, TextDeliveryClipboardLease clipboard, out uint sequence);

    void Release(TextDeliveryIdentity identity);

    /// <summary>
    /// The default reports Failed: nothing copied and no abandoned deliveries.
    /// </summary>
    HistoryClipboardMutationResult CopyUserText(
        string text,
        long deadlineTimestamp,
        long timestampFrequency,
        CancellationToken cancellationToken)
        => HistoryClipboardMutationResult.Failed;
}

internal sealed record HistoryClipboardMutationResult(
    bool Copied,
    IReadOnlyList<TextDeliveryIdentity> AbandonedDeliveries)
{
    /// <summary>
    /// A shared instance whose abandoned list is an empty array rather than null.
    /// </summary>
    internal static HistoryClipboardMutationResult Failed { get; } = new(false, Array.Empty<TextDeliveryIdentity>());
}

internal sealed record HistoryClipboardCopyAttemptResult(
    HistoryCommandStatus Status,
    IReadOnlyList<TextDeliveryIdentity> AbandonedDeliveries)
{
    /// <summary>
    /// Shared instances for the two non-success statuses, each with an empty abandoned list.
    /// </summary>
    internal static HistoryClipboardCopyAttemptResult Superseded { get; } =
        new(HistoryCommandStatus.CopyGenerationSuperseded, Array.Empty<TextDeliveryIdentity>());

    internal static HistoryClipboardCopyAttemptResult Unavailable { get; } =
        new(HistoryCommandStatus.CopyUnavailable, Array.Empty<TextDeliveryIdentity>());
}

internal readonly record struct WindowsTextDeliveryNativeTarget(
    nint WindowHandle,
    uint ProcessId,
    long ProcessCreationTime,
    uint SessionId,
    int IntegrityLevel)
{
    internal nint FocusWindowHandle { get; init; }

    /// <summary>
    /// Window handle and process id must always be equal. The other fields only need to agree when
    /// both sides know them: a stored ProcessCreationTime of 0 matches any candidate.
    /// </summary>
    internal bool Matches(WindowsTextDeliveryNativeTarget candidate) =>
        WindowHandle == candidate.WindowHandle
        && ProcessId == candidate.ProcessId
        && MatchesIfKnown(ProcessCreationTime, candidate.ProcessCreationTime)
        && MatchesIfKnown(SessionId, candidate.SessionId)
        && MatchesIfKnown(IntegrityLevel, candidate.IntegrityLevel)
        && MatchesIfKnown(FocusWindowHandle, candidate.FocusWindowHandle);

    /// <summary>
    /// A default value (0) on either side counts as unknown and passes. Otherwise the values must
    /// be equal, so session 1 against session 2 fails.
    /// </summary>
    private static bool MatchesIfKnown<T>(T expected, T candidate)
        where T : IEquatable<T> =>
        expected.Equals(default!)
        || candidate.Equals(default!)
        || expected.Equals(candidate);
}
