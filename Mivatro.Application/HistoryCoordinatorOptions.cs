namespace Mivatro.Application;

public sealed class HistoryCoordinatorOptions {
    /// <summary>
    /// The default queue holds 1048576 bytes (1 MiB) with at most 8 active operations.
    /// </summary>
    public static HistoryCoordinatorOptions Default { get; } = new(1048576, 8);

    public HistoryCoordinatorOptions(int pcmQueueCapacityBytes, int activeOperationCapacity) {
        // The queue must hold at least 6400 bytes; smaller capacities are rejected.
        if (pcmQueueCapacityBytes < VoiceAttemptOptions.StreamingAudioFrameBytes) {
            throw new ArgumentOutOfRangeException(nameof(pcmQueueCapacityBytes));
        }
        // At least one operation must be allowed to run at a time.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(activeOperationCapacity);
        PcmQueueCapacityBytes = pcmQueueCapacityBytes;
        ActiveOperationCapacity = activeOperationCapacity;
    }

    public int PcmQueueCapacityBytes { get; }
    public int ActiveOperationCapacity { get; }

}
