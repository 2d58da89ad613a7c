
/*
 * Holds the fixed audio sizes and the validated per-attempt limits. Each optional timeout falls
 * back to its default when null. Every resolved timeout must be strictly greater than zero.
 * Otherwise construction throws ArgumentOutOfRangeException naming the offending parameter, so no
 * instance with a zero or negative limit is ever returned.
 */
namespace Mivatro.Application;

public sealed class VoiceAttemptOptions
{
    /// <summary>
    /// This rate converts the startup gate's durations into byte counts, where 20 ms is 640 bytes.
    /// </summary>
    public const int CanonicalAudioBytesPerSecond = 32_000;
    /// <summary>
    /// This is the minimum sender capacity the constructor accepts.
    /// </summary>
    public const int ProtocolAudioFrameBytes = 32_768;
    /// <summary>
    /// This is the default size of an accumulator frame, and 6,400 bytes at 32,000 bytes per second
    /// is 200 ms.
    /// </summary>
    public const int StreamingAudioFrameBytes = 6_400;

    public VoiceAttemptOptions(
        int senderCapacityBytes,
        TimeSpan? cancellationRecoveryWindow = null,
        VoiceAudioStartupGateOptions? startupAudioGate = null,
        TimeSpan? closeAckTimeout = null,
        TimeSpan? firstPcmTimeout = null,
        TimeSpan? captureStopTimeout = null,
        TimeSpan? captureOpenTimeout = null,
        TimeSpan? cleanupTimeout = null,
        TimeSpan? authenticationTimeout = null,
        TimeSpan? gestureConfirmationTimeout = null,
        TimeSpan? readinessResolutionTimeout = null)
    {
        // The sender must be able to hold at least one whole 32,768-byte protocol frame, so 32,767
        // throws while 32,768 is accepted.
        if (senderCapacityBytes < ProtocolAudioFrameBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(senderCapacityBytes));
        }

        // Defaults apply only when the argument is null, and an explicit TimeSpan.Zero is still
        // rejected.
        var recovery = cancellationRecoveryWindow ?? TimeSpan.FromSeconds(5);
        if (recovery <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(cancellationRecoveryWindow));
        }

        var closeAck = closeAckTimeout ?? TimeSpan.FromMilliseconds(750);
        if (closeAck <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(closeAckTimeout));
        }

        var firstPcm = firstPcmTimeout ?? TimeSpan.FromSeconds(3);
        if (firstPcm <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(firstPcmTimeout));
        }

        var stopTimeout = captureStopTimeout ?? TimeSpan.FromSeconds(2);
        if (stopTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(captureStopTimeout));
        }

        var openTimeout = captureOpenTimeout ?? TimeSpan.FromSeconds(3);
        if (openTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(captureOpenTimeout));
        }

        var cleanup = cleanupTimeout ?? TimeSpan.FromSeconds(5);
        if (cleanup <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(cleanupTimeout));
        }

        var authentication = authenticationTimeout ?? TimeSpan.FromSeconds(5);
        if (authentication <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(authenticationTimeout));
        }

        var gesture = gestureConfirmationTimeout ?? TimeSpan.FromMilliseconds(600);
        if (gesture <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(gestureConfirmationTimeout));
        }

        SenderCapacityBytes = senderCapacityBytes;
        CancellationRecoveryWindow = recovery;
        // Null gate options fall back to the shared default instance, which is already validated
        // by its own constructor.
        StartupAudioGate = startupAudioGate ?? VoiceAudioStartupGateOptions.Default;
        CloseAckTimeout = closeAck;
        FirstPcmTimeout = firstPcm;
        CaptureStopTimeout = stopTimeout;
        CaptureOpenTimeout = openTimeout;
        CleanupTimeout = cleanup;
        AuthenticationTimeout = authentication;
        GestureConfirmationTimeout = gesture;
        // This value is checked only after it is assigned, but a non-positive value still throws
        // before the instance escapes.
        ReadinessResolutionTimeout = readinessResolutionTimeout ?? TimeSpan.FromSeconds(3);
        if (ReadinessResolutionTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(readinessResolutionTimeout));
        }
    }

    /// <summary>
    /// With 1,024,000 bytes of sender capacity the default buffers 32 seconds of canonical audio,
    /// or 31.25 protocol frames.
    /// </summary>
    public static VoiceAttemptOptions Default { get; } = new(1_024_000);

    public int SenderCapacityBytes { get; }

    public TimeSpan CancellationRecoveryWindow { get; }

    public VoiceAudioStartupGateOptions StartupAudioGate { get; }

    public TimeSpan CloseAckTimeout { get; }

    public TimeSpan FirstPcmTimeout { get; }

    public TimeSpan CaptureStopTimeout { get; }

    public TimeSpan CaptureOpenTimeout { get; }

    public TimeSpan CleanupTimeout { get; }

    public TimeSpan AuthenticationTimeout { get; }

    public TimeSpan GestureConfirmationTimeout { get; }

    public TimeSpan ReadinessResolutionTimeout { get; }
}
