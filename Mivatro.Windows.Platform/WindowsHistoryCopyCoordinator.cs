using Mivatro.Application;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Copies a history entry's text to the clipboard. The user's copy wins over deliveries still
/// borrowing the clipboard: they are reported abandoned. A copy overtaken by a newer one before it
/// reached the clipboard reports itself superseded.
/// </summary>
public sealed class WindowsHistoryCopyCoordinator(
    IHistoryRepository repository,
    WindowsTextDeliveryPlatform platform,
    ITextDeliveryResultReporter reporter,
    TimeProvider timeProvider) : IHistoryCopyCoordinator
{
    private static readonly TimeSpan CopyTimeout = TimeSpan.FromSeconds(2);
    private long _generation;

    public async Task<HistoryCommandResult> CopyAsync(HistoryAccountScope account, HistoryOperationTarget target, CancellationToken cancellationToken)
    {
        var generation = Interlocked.Increment(ref _generation);
        var detail = await repository.GetDetailAsync(account, target, cancellationToken).ConfigureAwait(false);
        if (detail.Kind != HistoryReadResultKind.Success || detail.Detail is not { } record)
            return new HistoryCommandResult(detail.Kind == HistoryReadResultKind.AccountChanged
                ? HistoryCommandStatus.AccountChanged
                : HistoryCommandStatus.CopyUnavailable);
        if (!record.Summary.CanCopy || string.IsNullOrEmpty(record.Summary.EffectiveText))
            return new HistoryCommandResult(HistoryCommandStatus.CopyUnavailable);
        var attempt = await Task.Run(() => Copy(record.Summary.EffectiveText, generation, cancellationToken), cancellationToken).ConfigureAwait(false);
        foreach (var identity in attempt.AbandonedDeliveries)
            reporter.TryReportAbandoned(identity, TextDeliveryFailureReason.ClipboardOwnershipLost);
        return new HistoryCommandResult(attempt.Status);
    }

    private HistoryClipboardCopyAttemptResult Copy(string text, long generation, CancellationToken cancellationToken)
    {
        if (Interlocked.Read(ref _generation) != generation) return HistoryClipboardCopyAttemptResult.Superseded;
        var frequency = timeProvider.TimestampFrequency;
        var result = platform.Clipboard.CopyUserText(text,
            timeProvider.GetTimestamp() + (long)(CopyTimeout.TotalSeconds * frequency), frequency, cancellationToken);
        return new HistoryClipboardCopyAttemptResult(
            result.Copied ? HistoryCommandStatus.Completed : HistoryCommandStatus.CopyUnavailable,
            result.AbandonedDeliveries);
    }
}
