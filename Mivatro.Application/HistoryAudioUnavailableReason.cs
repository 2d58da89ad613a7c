/*
 * Reasons audio is unavailable, numbered from SequenceGap at 0 to StoreUnavailable at 12; every
 * later name is an alias.
 */
namespace Mivatro.Application;

public enum HistoryAudioUnavailableReason
{
    SequenceGap,
    ObserverOverflow,
    BelowMinimumLength,
    WriteFailed,
    CheckpointFailed,
    FinalizeFailed,
    MissingEnd,
    InterruptedInvalid,
    MissingFile,
    LengthMismatch,
    HashMismatch,
    InvalidFormat,
    StoreUnavailable,
    CaptureFailed = SequenceGap,
    TooShort = BelowMinimumLength,
    RecordingInterrupted = WriteFailed,
    /// <summary>
    /// RecordingInterrupted and FreeSpaceLow both hold WriteFailed's value 3, so code reading the
    /// value cannot tell the three apart.
    /// </summary>
    FreeSpaceLow = WriteFailed,
    Abandoned = MissingEnd,
    ContainerInvalid = InvalidFormat,
    DecodeUnsupported = InvalidFormat,
    DescriptorChanged = LengthMismatch,
    TerminalReadFailure = MissingFile
}
