using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace Mivatro.Infrastructure;

/// <summary>
/// Exact WebSocket and event JSON shapes for the transcription improvement v1 contract.
/// </summary>
public static class TranscriptionV1Protocol
{
    /// <summary>WebSocket subprotocol selected by Auto Rewrite transcription clients.</summary>
    public const string AutoRewriteSubProtocol = "mivatro.transcription.auto-rewrite.v1";

    /// <summary>Required input sample rate in hertz.</summary>
    public const int SampleRateHz = 16_000;

    /// <summary>Required bits per input sample.</summary>
    public const int BitsPerSample = 16;

    /// <summary>Required input channel count.</summary>
    public const int ChannelCount = 1;

    /// <summary>Required input bitrate in bytes per second.</summary>
    public const int AudioBytesPerSecond = 32_000;

    /// <summary>Maximum binary client message size.</summary>
    public const int MaxAudioFrameBytes = 32_768;

    /// <summary>Maximum client JSON control message size.</summary>
    public const int MaxClientMessageBytes = 33_792;

    /// <summary>Maximum UTF-8 byte count for a partial or final event.</summary>
    public const int MaxEventTextBytes = 163_840;

    /// <summary>Maximum cumulative byte count across retained final events.</summary>
    public const int MaxCumulativeFinalTextBytes = 163_840;

    /// <summary>Maximum retained partial and final events.</summary>
    public const long MaxPartialAndFinalEvents = 65_536;

    /// <summary>Maximum server text-message size; room for metadata around maximum transcript events.</summary>
    public const int MaxServerEventMessageBytes = 16 * 1_024 * 1_024;

    /// <summary>Recipe v1 UTF-8 byte cap for the rewritten transcription returned to consumers.</summary>
    public const int MaxRewriteOutputTextBytes = 2_097_152;

    internal const int MaxSessionIdLength = 64;
    internal const int MaxCorrelationIdLength = 128;
    internal const int MaxProtocolCodeLength = 128;
    internal const int MaxRewriteErrorMessageBytes = 4_096;

    /// <summary>Encodes the client finish message as one bounded UTF-8 JSON object.</summary>
    public static byte[] EncodeFinish(string? requestId = null)
    {
        // Null, empty or whitespace-only ids are dropped rather than sent blank. Other ids lose
        // their surrounding whitespace, so "  r1 " is sent as "r1".
        var normalizedRequestId = string.IsNullOrWhiteSpace(requestId) ? null : requestId.Trim();
        return JsonSerializer.SerializeToUtf8Bytes(
            new ClientControlMessage("finish", normalizedRequestId),
            TranscriptionV1Json.Options);
    }

    /// <summary>Encodes the client close request.</summary>
    public static byte[] EncodeClose() =>
        JsonSerializer.SerializeToUtf8Bytes(new ClientControlMessage("close", null), TranscriptionV1Json.Options);

    /// <summary>
    /// Counts UTF-8 bytes, not chars, to match the byte-based limits: "é" is one char but two
    /// bytes.
    /// </summary>
    internal static int Utf8ByteCount(string value) => Encoding.UTF8.GetByteCount(value);

    /// <summary>
    /// JsonPropertyName fixes the wire names even if the shared options set a naming policy. A null
    /// RequestId leaves out "request_id", so a close, or a finish without an id, serializes as only
    /// {"type":"close"} or {"type":"finish"}.
    /// </summary>
    private sealed record ClientControlMessage(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("request_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RequestId);
}

/// <summary>
/// Protocol violation exposed to callers, classified by failure kind.
/// </summary>
public sealed class TranscriptionV1ProtocolException : Exception
{
    /// <summary>
    /// FailureKind lets callers branch on the kind of violation without parsing the message text.
    /// </summary>
    public TranscriptionV1ProtocolException(
        TranscriptionV1ProtocolFailureKind failureKind,
        string message,
        Exception? innerException = null) : base(message, innerException) =>
        FailureKind = failureKind;

    public TranscriptionV1ProtocolFailureKind FailureKind { get; }
}

internal abstract record TranscriptionV1ServerEvent;
internal sealed record TranscriptionV1PartialEvent(string Text, long SegmentId) : TranscriptionV1ServerEvent;
internal sealed record TranscriptionV1FinalEvent(string Text, long SegmentId) : TranscriptionV1ServerEvent;
internal sealed record TranscriptionV1CompletedEvent(long LastSegmentId, string RequestId, string Vid)
    : TranscriptionV1ServerEvent;
