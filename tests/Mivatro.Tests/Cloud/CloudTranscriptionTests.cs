using System.Globalization;
using System.Security.Cryptography;
using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Tests.Cloud;

public sealed class CloudTranscriptionTests
{
    /// <summary>1.5 s of 16 kHz 16-bit mono PCM.</summary>
    private static readonly byte[] Speech = Enumerable.Range(0, 48_000).Select(index => (byte)(index * 7)).ToArray();

    [Fact]
    public async Task AudioSentOverTheWebSocketComesBackAsTheFinalText()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();

        var events = await cloud.TranscribeAsync(account, Speech);

        Assert.Equal("1.5 seconds of audio received.", events.OfType<TranscriptionFinalEvent>().Single().Text);
        // One segment of audio, so the completion names segment 1 as the last.
        Assert.Equal(1, events.OfType<TranscriptionCompletedEvent>().Single().LastSegmentId);
    }

    [Fact]
    public async Task ASavedRecordingIsTranscribedAgain()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();

        var result = await RetryAsync(cloud, account);

        Assert.Equal((HistoryRetryOutcome.RawFallback, "1.5 seconds of audio received."), (result.Outcome, result.Text));
    }

    [Fact]
    public async Task UsageRecordsCountTheSessionsServed()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();
        await cloud.TranscribeAsync(account, Speech);
        await RetryAsync(cloud, account);
        // Format the UTC day with the invariant culture, as the service keys its records, so the
        // day is not shifted by the local time zone or culture.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var usage = await new HomeUsageRecordsClient(cloud.Client(), cloud.Sessions, CloudFixture.Language)
            .GetAsync(DateTime.UtcNow.AddYears(-1).AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), today, CancellationToken.None);

        // One record for today, counting two sessions: the live transcription and the retry.
        Assert.Equal(new HomeUsageRecord(today, 2), usage.Records.Single());
        // Two sessions of 1.5 s each give 3.0 s, and two five-word texts give 10 words.
        Assert.Equal((3.0, 10L), (usage.Summary.TotalDurationSeconds, usage.Summary.TotalWords));
    }

    [Fact]
    public async Task OnceTheFreeQuotaIsUsedUpARetryIsRefused()
    {
        // A one-second free quota is used up by the first 1.5 s transcription.
        await using var cloud = await CloudFixture.StartAsync("--FreeQuotaSeconds", "1");
        var account = await cloud.SignInAsync();
        await cloud.TranscribeAsync(account, Speech);

        var result = await RetryAsync(cloud, account);

        Assert.Equal(HistoryRetryOutcome.MembershipQuotaExceeded, result.Outcome);
    }

    private static Task<HistoryRetryClientResult> RetryAsync(CloudFixture cloud, AuthenticationAccountBinding account)
    {
        // The length and SHA-256 hash describe exactly the bytes the Reader streams.
        var descriptor = new HistoryAudioReadDescriptor(new HistoryRecordId(Guid.NewGuid()), 1, 1, "Recordings/a.pcm",
            HistoryAudioFormat.PcmS16Le16000MonoV1, Speech.Length, SHA256.HashData(Speech));
        // A fresh record id, request id and session id, so each call is a separate retry.
        var request = new HistoryRetryClientRequest(Guid.NewGuid(), account, VoiceLanguagePreferenceSnapshot.AutoDetect, descriptor)
        {
            SessionId = Guid.NewGuid().ToString("D")
        };
        return new HistoryRetryClient(cloud.Transcription(), HistoryRetryClientOptions.Default)
            .RetryAsync(request, new Reader(new MemoryStream(Speech)), CancellationToken.None);
    }

    private sealed class Reader(Stream stream) : IHistoryAudioReader
    {
        /// <summary>
        /// Forwards to the stream, which returns 0 at its end.
        /// </summary>
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) => stream.ReadAsync(buffer, cancellationToken);
        public ValueTask DisposeAsync() => stream.DisposeAsync();
    }
}
