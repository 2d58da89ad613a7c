using System.Buffers.Binary;
using Mivatro.Windows.KeyboardProtocol;

namespace Mivatro.Tests.Keyboard;

public sealed class KeyboardHelperProtocolCodecTests
{
    [Fact]
    public async Task EncodedHelloDecodesToTheSameHello()
    {
        var hello = new KeyboardHelperHello(42, "7", "nonce-1", 3);
        using var stream = new MemoryStream();
        // Writes one framed Hello, then rewinds so the same stream is read back.
        await KeyboardHelperProtocolCodec.WriteAsync(stream, KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.Hello, hello), default);
        stream.Position = 0;

        var message = await KeyboardHelperProtocolCodec.ReadAsync(stream, default);

        Assert.NotNull(message);
        Assert.Equal(KeyboardHelperMessageType.Hello, message.Type);
        Assert.Equal(hello, KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperHello>(message));
        // At a clean end of stream, after the only frame, a read returns null rather than
        // throwing.
        Assert.Null(await KeyboardHelperProtocolCodec.ReadAsync(stream, default));
    }

    [Fact]
    public async Task DamagedOversizedOrInvalidFramesAreRefused()
    {
        using var full = new MemoryStream();
        await KeyboardHelperProtocolCodec.WriteAsync(full, KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.Hello, new KeyboardHelperHello(1, "2", "n", 1)), default);
        // Cutting the last 3 bytes leaves a frame shorter than its header claims, which is an
        // EndOfStreamException.
        var truncated = new MemoryStream(full.ToArray()[..^3]);
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await KeyboardHelperProtocolCodec.ReadAsync(truncated, default));

        var header = new byte[4];
        // The frame header is a 4-byte little-endian length; one byte over MaxMessageLength is
        // refused before any body is read.
        BinaryPrimitives.WriteInt32LittleEndian(header, KeyboardHelperProtocolVersion.MaxMessageLength + 1);
        await Assert.ThrowsAsync<InvalidDataException>(async () => await KeyboardHelperProtocolCodec.ReadAsync(new MemoryStream(header), default));

        // A 70,000-character nonce is refused on write, so an oversized frame is never sent.
        var oversized = KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.Hello, new KeyboardHelperHello(1, "2", new string('x', 70_000), 1));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await KeyboardHelperProtocolCodec.WriteAsync(new MemoryStream(), oversized, default));

        // A frame can be well formed and still be refused when its payload is decoded, here
        // process id 0 with an empty string.
        var invalid = KeyboardHelperProtocolCodec.Create(KeyboardHelperMessageType.Hello, new KeyboardHelperHello(0, "", "n", 1));
        Assert.Throws<InvalidDataException>(() => KeyboardHelperProtocolCodec.DeserializePayload<KeyboardHelperHello>(invalid));
    }
}
