/*
 * Holds checked settings for a history retry client: a read buffer size and two timeouts.
 */
namespace Mivatro.Application;

public sealed class HistoryRetryClientOptions
{
    public HistoryRetryClientOptions(
        int readBufferBytes,
        TimeSpan finishTimeout,
        TimeSpan rewriteTimeout)
    {
        // Every value must be positive. Zero or negative input throws ArgumentOutOfRangeException
        // naming the bad argument.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(readBufferBytes);
        if (finishTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(finishTimeout));
        if (rewriteTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(rewriteTimeout));

        ReadBufferBytes = readBufferBytes;
        FinishTimeout = finishTimeout;
        RewriteTimeout = rewriteTimeout;
    }

    public int ReadBufferBytes { get; }

    public TimeSpan FinishTimeout { get; }

    public TimeSpan RewriteTimeout { get; }

    /// <summary>
    /// Default sizes the read buffer to one streaming audio frame and allows 20 seconds to finish
    /// and 15 to rewrite.
    /// </summary>
    public static HistoryRetryClientOptions Default { get; } = new(
        VoiceAttemptOptions.StreamingAudioFrameBytes,
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(15));
}
