using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Tests.Infrastructure;

/// <summary>The SQLite history store on a temporary database file, fed by the app's HistoryCoordinator.</summary>
public sealed class SqliteHistoryStoreTests : IDisposable
{
    private static readonly AuthenticationAccountBinding Account = new("user-1", 1, CancellationToken.None);
    /// <summary>
    /// Scope uses the same user id as Account; every page, delete and retention call goes through
    /// it.
    /// </summary>
    private static readonly HistoryAccountScope Scope = new(Account.UserId, 1);
    private readonly string _directory = Directory.CreateTempSubdirectory("mivatro-history-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// The cast wraps modulo 256, so the bytes vary: index 37 gives 259, which becomes 3.
    /// </summary>
    private static byte[] Pcm(int length) => Enumerable.Range(0, length).Select(index => (byte)(index * 7)).ToArray();

    /// <summary>Records one dictation the way the voice pipeline hands it to history.</summary>
    private static async Task<VoiceAttemptId> DictateAsync(SqliteHistoryStore store, string text, byte[] pcm, DateTimeOffset at)
    {
        var coordinator = new HistoryCoordinator(store, store, HistoryCoordinatorOptions.Default);
        var attempt = new VoiceAttemptId(Guid.NewGuid());
        var operation = new VoiceOperationIdentity(attempt, 1, Account);
        var delivery = new TextDeliveryObservationMetadata(new TextDeliveryIdentity(attempt, 1, 1), at, 100, 1000);
        Assert.True(coordinator.TryPublish(new VoiceAttemptHistoryAdmission(operation, at, VoiceLanguagePreferenceSnapshot.AutoDetect)));
        Assert.True(coordinator.TryPublish(new VoiceCanonicalPcmChunk(attempt, 1, 1, pcm, false)));
        Assert.True(coordinator.TryPublish(new VoiceCanonicalPcmEnd(attempt, 1, 1, false, false)));
        Assert.True(coordinator.TryPublish(new VoiceAttemptHistoryTerminal(operation, new VoiceAttemptCompleted(text, VoiceFinalTextSource.Rewritten), at)));
        Assert.True(coordinator.TryRegisterPending(delivery));
        Assert.True(coordinator.TryObserve(new TextDeliveryObservedResult(delivery, TextDeliveryOutcomeKind.InsertedConfirmed)));
        Assert.True(coordinator.TryClose(delivery));
        Assert.True(coordinator.TryPublish(new VoiceAttemptHistoryClosure(operation, at)));
        await coordinator.CleanupAsync();
        return attempt;
    }

    private static async Task<IReadOnlyList<HistoryRecordSummary>> PageAsync(SqliteHistoryStore store, string? query = null)
    {
        var page = await store.GetPageAsync(new HistoryPageRequest(Scope, query), CancellationToken.None);
        Assert.Equal(HistoryReadResultKind.Success, page.Kind);
        return page.Page!.Records;
    }

    [Fact]
    public async Task DictationIsRecordedPagedSearchedReadBackAndDeleted()
    {
        await using var store = await SqliteHistoryStore.OpenAsync(Path.Combine(_directory, "history.db"));
        Assert.Equal(HistoryStorageCapability.Available, store.Capability);
        var pcm = Pcm(6400);
        var attempt = await DictateAsync(store, "Hello brave world", pcm, DateTimeOffset.UtcNow);

        var record = Assert.Single(await PageAsync(store));
        // The record id is the attempt id itself.
        Assert.Equal((attempt.Value, "Hello brave world", HistoryPresentationStatus.Success), (record.RecordId.Value, record.EffectiveText, record.Status));
        // Surrounding spaces and a different letter case still match.
        Assert.Single(await PageAsync(store, "  BRAVE "));
        Assert.Empty(await PageAsync(store, "absent"));

        var target = new HistoryOperationTarget(record.RecordId, record.RowVersion);
        // Audio is only read under a lease, which is disposed once reading is done.
        var lease = await store.AcquireAudioReadLeaseAsync(Scope, target, HistoryAudioReadPurpose.Playback, CancellationToken.None);
        Assert.Equal(HistoryAudioReadLeaseStatus.Granted, lease.Status);
        var opened = await store.OpenReadAsync(lease.Lease!.Audio, CancellationToken.None);
        Assert.Equal(HistoryAudioOpenReadStatus.Succeeded, opened.Status);
        // The buffer is one byte longer than the PCM, so an overlong stream shows up as extra
        // bytes.
        var read = new byte[pcm.Length + 1];
        var total = 0;
        await using (var reader = opened.Reader!)
            for (int n; (n = await reader.ReadAsync(read.AsMemory(total), CancellationToken.None)) > 0;) total += n;
        Assert.Equal(pcm, read[..total]);
        await lease.Lease.DisposeAsync();

        // A row version that does not match leaves the record in place and reports RecordChanged.
        Assert.Equal(HistoryCommandStatus.RecordChanged, (await store.DeleteAsync(Scope, target with { ExpectedRowVersion = 99 }, CancellationToken.None)).Status);
        Assert.Equal(HistoryCommandStatus.Completed, (await store.DeleteAsync(Scope, target, CancellationToken.None)).Status);
        Assert.Empty(await PageAsync(store));
    }

    [Fact]
    public async Task ShorterRetentionRemovesExpiredDictationAndItsRecording()
    {
        await using var store = await SqliteHistoryStore.OpenAsync(Path.Combine(_directory, "history.db"));
        // Two days old, so past a 24-hour retention; the other note stays inside it.
        var old = await DictateAsync(store, "Yesterday's note", Pcm(6400), DateTimeOffset.UtcNow.AddDays(-2));
        await DictateAsync(store, "Today's note", Pcm(6400), DateTimeOffset.UtcNow);
        var recording = Path.Combine(_directory, SqliteHistoryStore.ReadyRelativePath(old.Value));
        Assert.True(File.Exists(recording));

        var shorter = new HistoryRetentionChange(Scope, HistoryRetentionPolicy.TwentyFourHours, ConfirmDestructiveChange: false, ExpectedPolicyGeneration: 1);
        // Shortening the retention without confirming the destructive change is rejected.
        Assert.Equal(HistoryCommandStatus.Rejected, (await store.SetRetentionPolicyAsync(shorter, CancellationToken.None)).Status);
        var changed = await store.SetRetentionPolicyAsync(shorter with { ConfirmDestructiveChange = true }, CancellationToken.None);
        Assert.Equal(HistoryCommandStatus.Completed, changed.Status);
        // Expired records are removed in the maintenance pass, not when the policy is set.
        var maintenance = new SqliteHistoryMaintenanceCoordinator(store, TimeProvider.System);
        await maintenance.QuiesceAsync();
        await maintenance.RunPassAsync(CancellationToken.None);
        await maintenance.CleanupAsync();

        Assert.Equal("Today's note", Assert.Single(await PageAsync(store)).EffectiveText);
        // The expired record's recording file goes along with its row.
        Assert.False(File.Exists(recording));
        Assert.Equal(HistoryRetentionPolicy.TwentyFourHours, (await store.GetRetentionPolicyAsync(Scope, CancellationToken.None)).Policy);
    }
}
