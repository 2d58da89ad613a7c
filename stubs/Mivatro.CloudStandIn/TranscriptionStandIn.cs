// Stands in for the cloud transcription endpoint (api/v1/transcription/ws, subprotocol
// mivatro.transcription.auto-rewrite.v1). Speech is not recognised and text is not rewritten: the
// transcript states how much 16 kHz 16-bit mono PCM arrived, and the auto rewrite answers "skipped".
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;

namespace Mivatro.CloudStandIn;

public static class TranscriptionStandIn
{
    public const string SubProtocol = "mivatro.transcription.auto-rewrite.v1";
    private const int BytesPerSecond = 32_000;

    public static async Task HandleAsync(HttpContext context, CloudState state)
    {
        var (account, code) = state.Authenticate(context.Request.Headers.Authorization);
        if (account is null)
        {
            await CloudStandInHost.Error(401, code).ExecuteAsync(context);
            return;
        }
        if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(SubProtocol))
        {
            context.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            return;
        }
        var sessionId = context.Request.Query["session_id"].ToString();
        using var socket = await context.WebSockets.AcceptWebSocketAsync(SubProtocol);
        try
        {
            if (state.QuotaWindow(account).Used >= state.FreeQuotaSeconds)
            {
                await SendAsync(socket, new { type = "error", code = "membership_quota_exceeded", message = "The free quota of this month is used up." });
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            long received = 0;
            var finished = false;
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // One partial for every further second of audio, until the finish.
                    var before = received / BytesPerSecond;
                    received += message.Length;
                    if (!finished && received / BytesPerSecond > before)
                        await SendAsync(socket, new { type = "partial", text = Transcript(received), segment_id = 1 });
                    continue;
                }
                using var control = JsonDocument.Parse(message.ToArray());
                var type = control.RootElement.Text("type");
                if (type == "close") break;
                if (type != "finish" || finished) continue;
                finished = true;
                var text = received == 0 ? "" : Transcript(received);
                if (text.Length > 0) await SendAsync(socket, new { type = "final", text, segment_id = 1 });
                var requestId = control.RootElement.Text("request_id");
                await SendAsync(socket, requestId.Length == 0
                    ? new { type = "completed", last_segment_id = text.Length > 0 ? 1 : 0, vid = Guid.NewGuid().ToString("N") }
                    : new { type = "completed", last_segment_id = text.Length > 0 ? 1 : 0, request_id = requestId, vid = Guid.NewGuid().ToString("N") });
                state.RecordSession(account, received / (double)BytesPerSecond, text);
                await SendAsync(socket, new
                {
                    type = "transcription_session_finished",
                    session_id = sessionId,
                    transcription_outcome = "success",
                    rewrite_outcome = "skipped"
                });
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The client went away without a close handshake (it disposes its socket after "close").
        }
    }

    private static string Transcript(long bytes) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.0} seconds of audio received.", bytes / (double)BytesPerSecond);

    private static Task SendAsync(WebSocket socket, object value) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, true, CancellationToken.None);
}
