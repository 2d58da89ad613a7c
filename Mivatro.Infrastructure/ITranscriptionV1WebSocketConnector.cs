using System.Net.WebSockets;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>Opens the V1 transcription socket (handshake only).</summary>
internal interface ITranscriptionV1WebSocketConnector
{
    /// <summary>
    /// The returned socket has completed its handshake; sending and receiving frames are left to
    /// the caller.
    /// </summary>
    Task<WebSocket> ConnectAsync(
        Uri endpoint,
        string accessToken,
        string? acceptLanguage,
        string? requestId,
        VoiceLanguagePreferenceSnapshot rewrite,
        CancellationToken cancellationToken);
}
