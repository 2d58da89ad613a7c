using System.Buffers.Binary;
using System.Text.Json;

namespace Mivatro.Windows.Platform;

/// <summary>
/// Carries DictionaryObserverMessage over a stream as a 4-byte little-endian length and UTF-8
/// JSON, at most 4 MiB a message. Writes are serialized; the pipe owns the stream.
/// </summary>
public sealed class DictionaryObserverPipe(Stream stream) : IAsyncDisposable
{
    private const int MaximumBytes = 4 * 1024 * 1024;
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly SemaphoreSlim _write = new(1, 1);

    public async Task SendAsync(DictionaryObserverMessage message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        if (payload.Length > MaximumBytes) throw new InvalidDataException("Observer message is too large.");
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await _write.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>
    /// Throws EndOfStreamException when the peer closed the pipe.
    /// </summary>
    public async Task<DictionaryObserverMessage> ReadAsync(CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > MaximumBytes) throw new InvalidDataException("Observer message length is invalid.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<DictionaryObserverMessage>(payload, Options)
               ?? throw new InvalidDataException("Observer message is empty.");
    }

    public ValueTask DisposeAsync() => stream.DisposeAsync();
}
