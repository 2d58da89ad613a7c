/*
 * Opens a client WebSocket handshake to the transcription endpoint, asking for the auto-rewrite
 * subprotocol and attaching bearer auth plus client version, rewrite language, Accept-Language and
 * request-id headers. On success the connected socket goes back to the caller, which then owns it.
 * On cancellation the socket is disposed and the cancellation is rethrown. Any other failure is
 * wrapped together with the handshake's HTTP status code.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// Native .NET implementation of the V1 WebSocket boundary. The connector only
/// performs the opening handshake; it never sends, receives, or authorises.
/// </summary>
internal sealed class ClientTranscriptionV1WebSocketConnector : ITranscriptionV1WebSocketConnector
{
    public async Task<WebSocket> ConnectAsync(
        Uri endpoint,
        string accessToken,
        string? acceptLanguage,
        string? requestId,
        VoiceLanguagePreferenceSnapshot rewrite,
        CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol("mivatro.transcription.auto-rewrite.v1");
        // Keeps handshake response details so that a failed connect can still report
        // socket.HttpStatusCode in the catch below.
        socket.Options.CollectHttpResponseDetails = true;
        socket.Options.SetRequestHeader("Authorization", new AuthenticationHeaderValue("Bearer", accessToken).ToString());
        socket.Options.SetRequestHeader("X-Client-Platform", "windows");
        socket.Options.SetRequestHeader("X-Mivatro-Rewrite-Style", "default");
        var diagnostics = typeof(TranscriptionV1WebSocketClient).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);
        socket.Options.SetRequestHeader("X-Mivatro-Client-Version", diagnostics.ToString(3));
        socket.Options.SetRequestHeader("X-Mivatro-Client-Build",
            diagnostics.Build.ToString(CultureInfo.InvariantCulture));

        AddBoundedHeader(socket, "X-Mivatro-Rewrite-Source-Language",
            rewrite.RewriteSourceLanguage);
        AddBoundedHeader(socket, "X-Mivatro-Rewrite-Target-Language",
            rewrite.RewriteTargetLanguage);
        if (!string.IsNullOrWhiteSpace(acceptLanguage))
            socket.Options.SetRequestHeader("Accept-Language", acceptLanguage);
        if (!string.IsNullOrWhiteSpace(requestId))
            socket.Options.SetRequestHeader("X-Request-Id", requestId.Trim());

        try
        {
            await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            return socket;
        }
        catch (OperationCanceledException)
        {
            socket.Dispose();
            throw;
        }
        catch (Exception exception)
        {
            // The status code is read before the socket is disposed, and the original exception
            // becomes the inner exception.
            var connectException = new TranscriptionV1WebSocketConnectException(socket.HttpStatusCode, exception);
            socket.Dispose();
            throw connectException;
        }
    }

    /// <summary>
    /// Trims the value and sets the header only when it is non-blank and at most 64 characters
    /// after trimming. For example, "  en-GB " is sent as "en-GB", while a 65-character value is
    /// silently dropped.
    /// </summary>
    private static void AddBoundedHeader(ClientWebSocket socket, string name, string? value)
    {
        // Invalid optional diagnostics are omitted rather than failing closed.
        if (!string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 64)
            socket.Options.SetRequestHeader(name, value.Trim());
    }
}
