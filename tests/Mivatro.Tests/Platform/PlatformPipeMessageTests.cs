using Mivatro.Application;
using Mivatro.Windows.Platform;

namespace Mivatro.Tests.Platform;

public sealed class PlatformPipeMessageTests
{
    [Fact]
    public async Task ContextWorkerMessagesRoundTripOverTheFramedPipe()
    {
        var identity = new ContextIpcIdentity(Guid.NewGuid(), 3, 4, 5, Guid.NewGuid(), 1, 7, ContextRequestPurpose.BaseStage);
        var origin = new ContextSourceOrigin(ContextCaptureStage.Base, 130);
        var materials = new ContextStageResult(ContextCaptureStage.Base, 130,
            new ContextApplicationMaterial(new ContextAppSlot(ContextSlotStatus.Available, ProcessName: "notepad"), origin),
            ContextValue.Read("Notes", 100, origin),
            Cursor: new ContextCursorMaterial(origin, ContextValue.Read("Dear team,", 1024, origin), ContextValue.Missing(), ContextSelectionState.Empty, ContextValue.Read("", 100, origin)));
        var nonce = Guid.NewGuid();
        // One message of each kind, all with sequence 7 and the same nonce.
        ContextIpcMessage[] messages =
        [
            new(ContextIpcKind.Read, 7, Nonce: nonce, ProcessId: 11, Identity: identity, Request: new ContextIpcRequest(identity, 120, 1000, 5000) { SelfProcessId = 11 }),
            new(ContextIpcKind.Result, 7, Nonce: nonce, Identity: identity, Result: new ContextIpcResult(identity, 1, 130, materials)),
            new(ContextIpcKind.ReadEnded, 7, Nonce: nonce, Identity: identity, Reason: ContextReason.Deadline),
        ];
        var stream = new MemoryStream();
        // The messages are written back to back, so the reader must find each frame boundary from
        // the stream alone.
        foreach (var message in messages) await ContextIpcCodec.WriteAsync(stream, message, CancellationToken.None);

        stream.Position = 0;
        // Each decoded message must equal the one written, down to the nested stage result.
        foreach (var message in messages) Assert.Equal(message, await ContextIpcCodec.ReadAsync(stream, CancellationToken.None));
        // The peer closing between messages ends the stream; closing inside one is a fault.
        Assert.Null(await ContextIpcCodec.ReadAsync(stream, CancellationToken.None));
        // Dropping the final byte damages only the last message; the first two still read.
        var truncated = new MemoryStream(stream.ToArray()[..^1]);
        for (var i = 0; i < messages.Length - 1; i++) await ContextIpcCodec.ReadAsync(truncated, CancellationToken.None);
        await Assert.ThrowsAsync<EndOfStreamException>(() => ContextIpcCodec.ReadAsync(truncated, CancellationToken.None));
    }

    [Fact]
    public async Task LearningObserverMessagesRoundTripOverItsPipe()
    {
        var identity = new DictionaryObservationIdentity(Guid.NewGuid(), 2, 3);
        var request = new DictionaryLearningReadRequest(identity, 4);
        var open = new DictionaryObserverMessage("Open", 1, Guid.NewGuid(), 100, identity,
            new DictionaryLearningTarget(200, 12345, 0x1234, "edit-1", "uia-value", DictionaryKnownState.Yes), null, null, null, true);
        // Text is set by an initializer outside the constructor, and it still has to survive the
        // round trip.
        var snapshot = new DictionaryObserverMessage("Snapshot", 1, Guid.Empty, 0, identity, null, null,
            new DictionaryLearningSnapshot(request, DictionaryTargetMatch.Same, "", DictionaryTextCompleteness.Complete,
                DictionaryCompositionState.Unknown, TimeSpan.FromMilliseconds(5), TimeSpan.FromMilliseconds(9)), null, false) { Text = "Hello Mivatro" };
        var stream = new MemoryStream();
        // One pipe writes to the memory stream and, after the rewind, reads the same bytes back.
        await using var pipe = new DictionaryObserverPipe(stream);
        await pipe.SendAsync(open, CancellationToken.None);
        await pipe.SendAsync(snapshot, CancellationToken.None);

        stream.Position = 0;
        Assert.Equal(open, await pipe.ReadAsync(CancellationToken.None));
        Assert.Equal(snapshot, await pipe.ReadAsync(CancellationToken.None));
        // Unlike ContextIpcCodec, which returns null at a clean end, this pipe throws at end of
        // stream.
        await Assert.ThrowsAsync<EndOfStreamException>(() => pipe.ReadAsync(CancellationToken.None));
    }
}
