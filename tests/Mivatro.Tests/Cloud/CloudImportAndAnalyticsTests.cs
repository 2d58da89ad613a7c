using System.Text.Json;
using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Tests.Cloud;

public sealed class CloudImportAndAnalyticsTests
{
    [Fact]
    public async Task ATypelessImportAddsNewTermsAndSkipsDuplicates()
    {
        await using var cloud = await CloudFixture.StartAsync();
        await cloud.SignInAsync();
        var dictionary = cloud.Dictionary();
        await dictionary.AddAsync("Kubernetes", CancellationToken.None);

        // Only Mivatro and Café end up added. kubernetes matches the existing entry, CAFE matches
        // Café with case and the accent ignored, and the blank term is dropped.
        var summary = await new TypelessDictionaryImportCoordinator(new TypelessTerms("Mivatro", "kubernetes", "Café", "CAFE", " "), dictionary)
            .ImportAsync(null, CancellationToken.None);

        Assert.Equal(new TypelessDictionaryImportSummary(5, 2, 3, 0), summary);
        var terms = (await dictionary.GetPageAsync(DictionaryEntrySource.Manual, null, 100, null, CancellationToken.None)).Entries.Select(entry => entry.Term);
        Assert.Equal(["Café", "Kubernetes", "Mivatro"], terms.Order());
    }

    [Fact]
    public async Task EventsOfAnImportAreDeliveredToPostHogFromTheOutbox()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();
        var storage = Directory.CreateTempSubdirectory();
        var analytics = new PostHogAnalyticsClient(
            new HttpClient(), PostHogAnalyticsConfiguration.From(cloud.BaseUri.AbsoluteUri, "stand-in"), new PlainProtector(),
            new AnalyticsOutboxOptions { StorageDirectory = storage.FullName, CommitInterval = TimeSpan.FromMilliseconds(20) },
            null, TimeProvider.System, new AnalyticsEnvironmentSnapshot("1.0.0", "test", "linux", "en-US", Guid.NewGuid().ToString("D")),
            null, "installation-1", new AnalyticsClock(TimeProvider.System));
        try
        {
            // Set the account before the import so that $identify is queued first and every event
            // carries the user id as distinct_id.
            analytics.AccountChanged(account.UserId);
            await new TypelessDictionaryImportCoordinator(new TypelessTerms("Mivatro"), cloud.Dictionary(), analytics)
                .ImportAsync(null, CancellationToken.None);

            // Poll for up to 200 × 50 ms = 10 s, until nothing is pending and every accepted event
            // has also been accepted over HTTP.
            for (var wait = 0; wait < 200 && analytics.Report.Pending + analytics.Report.Accepted - analytics.Report.HttpAccepted > 0; wait++)
                await Task.Delay(50);

            // Three events: the identify plus the import's started and finished events.
            Assert.Equal((3L, 3L, 0L), (analytics.Report.Persisted, analytics.Report.HttpAccepted, analytics.Report.Pending));
            string[] delivered;
            lock (cloud.State.Gate)
                delivered = [.. cloud.State.AnalyticsEvents.Select(item => item.GetProperty("event").GetString()!)];
            Assert.Equal(["$identify", "mivatro.dictionary.operation_started", "mivatro.dictionary.operation_finished"], delivered);
            Assert.All(cloud.State.AnalyticsEvents, item => Assert.Equal(account.UserId, item.GetProperty("properties").GetProperty("distinct_id").GetString()));
        }
        finally
        {
            // Dispose the client before deleting the directory its outbox writes into.
            analytics.Dispose();
            storage.Delete(true);
        }
    }

    /// <summary>The Typeless app's local dictionary; the app's own source finds no Typeless store here.</summary>
    private sealed class TypelessTerms(params string[] terms) : ITypelessDictionarySource
    {
        /// <summary>
        /// Returns the terms exactly as given, blanks and near-duplicates included, so the import's
        /// own filtering is what gets tested.
        /// </summary>
        public Task<IReadOnlyList<string>> GetTermsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<string>>(terms);
    }

    /// <summary>DPAPI (DpapiAnalyticsPayloadProtector) is Windows-only; the outbox keeps payloads as they are.</summary>
    private sealed class PlainProtector : IAnalyticsPayloadProtector
    {
        /// <summary>
        /// Identity in both directions, so the outbox works on any OS.
        /// </summary>
        public byte[] Protect(byte[] bytes) => bytes;
        public byte[] Unprotect(byte[] bytes) => bytes;
    }
}
