using System.Security.Cryptography;
using Mivatro.Application;

namespace Mivatro.Tests.Application.History;

public sealed class HistoryRetryClientTests
{
    /// <summary>
    /// 6400 bytes (0.2 s at 16 kHz 16-bit mono) whose values follow their index, so reordered or
    /// dropped bytes change what the connection receives.
    /// </summary>
    private static readonly byte[] Recording = Enumerable.Range(0, 6400).Select(index => (byte)index).ToArray();

    [Fact]
    public async Task SavedRecordingIsTranscribedAgainAndTheRewriteIsReturned()
    {
        // Two finals, then completion at segment 2, then the rewrite. The expected result is the
        // rewrite text, not the joined finals.
        var connection = new ScriptedConnection(
            identity => new TranscriptionFinalEvent(identity, 1, 1, "helo "),
            identity => new TranscriptionFinalEvent(identity, 1, 2, "world"),
            identity => new TranscriptionCompletedEvent(identity, 1, 2),
            identity => new TranscriptionRewriteCompletedEvent(identity, 1, "s", "r", null, "Hello world."));

        var result = await RetryAsync(connection, SHA256.HashData(Recording));

        Assert.Equal((HistoryRetryOutcome.Rewritten, "Hello world."), (result.Outcome, result.Text));
        // Every byte of the saved recording reaches the connection, in order and unchanged.
        Assert.Equal(Recording, connection.Sent.ToArray());
        Assert.True(connection.Finished);
    }

    [Fact]
    public async Task RecordingThatNoLongerMatchesItsHashIsNotFinished()
    {
        var connection = new ScriptedConnection();

        // The hash given does not match the recording's SHA-256, so the retry reports
        // AudioIntegrityFailure and the finish is never sent.
        var result = await RetryAsync(connection, new byte[32]);

        Assert.Equal(HistoryRetryOutcome.AudioIntegrityFailure, result.Outcome);
        Assert.False(connection.Finished);
    }

    private static Task<HistoryRetryClientResult> RetryAsync(ScriptedConnection connection, byte[] hash)
    {
        var client = new HistoryRetryClient(new Factory(connection), HistoryRetryClientOptions.Default);
        var descriptor = new HistoryAudioReadDescriptor(
            new HistoryRecordId(Guid.NewGuid()), 1, 1, "Recordings/a.pcm", HistoryAudioFormat.PcmS16Le16000MonoV1, Recording.Length, hash);
        var request = new HistoryRetryClientRequest(
            Guid.NewGuid(), new AuthenticationAccountBinding("user-1", 1, CancellationToken.None), VoiceLanguagePreferenceSnapshot.AutoDetect, descriptor);
        return client.RetryAsync(request, new Reader(new MemoryStream(Recording)), CancellationToken.None);
    }

    private sealed class Factory(ScriptedConnection connection) : ITranscriptionConnectionFactory
    {
        public Task<TranscriptionConnectionOpenResult> ConnectAsync(TranscriptionConnectionRequest request, CancellationToken cancellationToken)
        {
            // The identity of the request is kept so that scripted events carry the identity the
            // client expects.
            connection.Identity = request.Identity;
            return Task.FromResult(TranscriptionConnectionOpenResult.Success(connection));
        }
    }

    private sealed class Reader(Stream stream) : IHistoryAudioReader
    {
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) => stream.ReadAsync(buffer, cancellationToken);
        public ValueTask DisposeAsync() => stream.DisposeAsync();
    }

    /// <summary>Stands in for the transcription service: answers the finish with the given events.</summary>
    private sealed class ScriptedConnection(params Func<VoiceOperationIdentity, TranscriptionEvent>[] events) : ITranscriptionConnection
    {
        private readonly Queue<Func<VoiceOperationIdentity, TranscriptionEvent>> _events = new(events);
        public VoiceOperationIdentity Identity { get; set; } = null!;
        public long ConnectionGeneration => 1;
        public bool AutoRewriteSelected => true;
        public MemoryStream Sent { get; } = new();
        public bool Finished { get; private set; }

        public Task SendAudioAsync(ReadOnlyMemory<byte> pcm16, CancellationToken cancellationToken) => Sent.WriteAsync(pcm16, cancellationToken).AsTask();

        public Task SendFinishAsync(CancellationToken cancellationToken)
        {
            Finished = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Once the script is used up, receiving fails, so a client that reads past the last
        /// expected event makes the test throw.
        /// </summary>
        public Task<TranscriptionEvent> ReceiveAsync(CancellationToken cancellationToken)
            => _events.TryDequeue(out var next)
                ? Task.FromResult(next(Identity))
                : Task.FromException<TranscriptionEvent>(new InvalidOperationException("The script has ended."));

        public Task CloseAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
