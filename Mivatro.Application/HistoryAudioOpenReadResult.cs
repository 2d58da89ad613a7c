namespace Mivatro.Application;

/// <summary>
/// Reader is set only when the recording was opened; the receiver disposes it.
/// </summary>
public sealed record HistoryAudioOpenReadResult(
    HistoryAudioOpenReadStatus Status,
    IHistoryAudioReader? Reader);
