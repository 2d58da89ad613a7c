namespace Mivatro.Infrastructure;

/// <summary>Why a message on the V1 transcription socket broke the protocol.</summary>
public enum TranscriptionV1ProtocolFailureKind
{
    InvalidJson,
    InvalidShape,
    UnexpectedMessageType,
    MessageCapacityExceeded,
    EventCountCapacityExceeded,
    EventTextCapacityExceeded,
    CumulativeFinalTextCapacityExceeded,
    AudioFrameCapacityExceeded,
    BlankRewriteOutput
}
