using Mivatro.Infrastructure;

namespace Mivatro.Tests.Infrastructure;

/// <summary>The analytics outbox on a temporary SQLite file; payloads go through the protector.</summary>
public sealed class AnalyticsOutboxTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose removes.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("mivatro-outbox-").FullName;
    private string OutboxPath => Path.Combine(_directory, "outbox.db");

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, so the pools are cleared before the
        // directory is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>Reverses the bytes, so a stored payload differs from the plain JSON.</summary>
    private sealed class ReversingProtector : IAnalyticsPayloadProtector
    {
        /// <summary>
        /// Protect and Unprotect are the same reversal, so each one undoes the other.
        /// </summary>
        public byte[] Protect(byte[] bytes) => bytes.Reverse().ToArray();
        public byte[] Unprotect(byte[] bytes) => bytes.Reverse().ToArray();
    }

    private AnalyticsOutbox Open() => new(OutboxPath, new AnalyticsOutboxOptions(), new ReversingProtector());

    private static AnalyticsOutboxItem Item(string id, string? dependency = null, bool identify = false) =>
        new(id, $$"""{"event":"{{id}}"}""", 1_000, "epoch-1", dependency!, identify);

    [Fact]
    public void StoredEventsSurviveReopeningAndAreHandedOnInOrderAfterTheirIdentify()
    {
        using (var outbox = Open())
        {
            Assert.Equal(2, outbox.WriteBatch([new(Item("identify", identify: true)), new(Item("capture", dependency: "identify"))], now: 2_000));
            // Writing an event id that is already stored again adds nothing and returns 0.
            Assert.Equal(0, outbox.WriteBatch([new(Item("identify", identify: true))], now: 2_000));
        }
        // Payloads are stored reversed, so the plain JSON never appears in the file.
        Assert.DoesNotContain("\"event\":\"capture\"", File.ReadAllText(OutboxPath));

        using var reopened = Open();
        Assert.Equal(2, reopened.Count);
        var first = reopened.TakeReady(now: 3_000, claim: true);
        Assert.Equal(("identify", """{"event":"identify"}"""), (first!.EventId, first.Json));
        // Releasing the claim puts the identify back, so it is handed out again.
        reopened.ReleaseClaim();
        // The capture waits while its identify is still queued.
        Assert.Equal("identify", reopened.TakeReady(now: 3_000)!.EventId);
        reopened.Finish("identify", success: true);
        Assert.Equal("capture", reopened.TakeReady(now: 3_000)!.EventId);
        reopened.Retry("capture", nextAttempt: 10_000, cooldown: 10_000, lastFailed: "capture");
        // With nextAttempt at 10_000, the capture stays hidden at time 3_000.
        Assert.Null(reopened.TakeReady(now: 3_000));
        reopened.Finish("capture", success: true);
        Assert.Equal(0, reopened.Count);
    }
}
