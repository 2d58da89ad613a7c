/*
 * Holds the data types a transcription WebSocket client passes around: a receive result that pairs
 * a server event with close details, connection timing limits, and a connect exception that keeps
 * the HTTP status and can tell when negotiation failed.
 */
using System.Net;
using System.Net.WebSockets;

namespace Mivatro.Infrastructure;

internal sealed record TranscriptionV1ReceiveResult(
    TranscriptionV1ServerEvent Event,
    bool ConnectionClosed,
    WebSocketCloseStatus? CloseStatus,
    string? CloseDescription,
    bool HasAuthoritativeCompletion);

internal sealed record TranscriptionV1ConnectionPolicy(
    TimeSpan AttemptTimeout,
    int MaxAttempts)
{
    /// <summary>
    /// Gives each attempt five seconds and allows two attempts.
    /// </summary>
    internal static TranscriptionV1ConnectionPolicy Production { get; } =
        new(TimeSpan.FromSeconds(5), 2);
}

internal sealed class TranscriptionV1WebSocketConnectException : Exception
{
    internal TranscriptionV1WebSocketConnectException(
        HttpStatusCode? httpStatusCode,
        Exception innerException)
        : base("The transcription WebSocket connection could not be opened.", innerException)
    {
        HttpStatusCode = httpStatusCode;
    }

    internal HttpStatusCode? HttpStatusCode { get; }

    /// <summary>
    /// True for a 426 Upgrade Required status, or when the inner exception is a WebSocketException
    /// reporting UnsupportedProtocol.
    /// </summary>
    internal bool AutoRewriteNegotiationFailed =>
        HttpStatusCode == System.Net.HttpStatusCode.UpgradeRequired
            || InnerException is WebSocketException
            {
                WebSocketErrorCode: WebSocketError.UnsupportedProtocol,
            };
}
