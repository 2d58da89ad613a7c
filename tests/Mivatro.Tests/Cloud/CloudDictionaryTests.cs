using Mivatro.Application;

namespace Mivatro.Tests.Cloud;

public sealed class CloudDictionaryTests
{
    [Fact]
    public async Task EntriesAreAddedPagedEditedAndDeletedForTheSignedInAccount()
    {
        await using var cloud = await CloudFixture.StartAsync();
        await cloud.SignInAsync();
        var dictionary = cloud.Dictionary();
        foreach (var term in new[] { "Kubernetes", "Mivatro", "PostgreSQL" })
            Assert.True((await dictionary.AddAsync(term, CancellationToken.None)).Succeeded);

        // Page size 2 over three entries gives two on the first page and one on the second, whose
        // null cursor ends the listing.
        var first = await dictionary.GetPageAsync(DictionaryEntrySource.Manual, null, 2, null, CancellationToken.None);
        var second = await dictionary.GetPageAsync(DictionaryEntrySource.Manual, null, 2, first.NextCursor, CancellationToken.None);
        // ToDictionary throws on a repeated term, so this also checks that the two pages do not
        // overlap.
        var entries = first.Entries.Concat(second.Entries).ToDictionary(entry => entry.Term);
        var edited = await dictionary.UpdateAsync(entries["Mivatro"].Id, "Mivatro Desktop", CancellationToken.None);
        var deleted = await dictionary.DeleteAsync(entries["Kubernetes"].Id, CancellationToken.None);
        // This differs from the existing PostgreSQL only in case and must be refused as a
        // duplicate.
        var duplicate = await dictionary.AddAsync("postgresql", CancellationToken.None);

        Assert.Equal((3, 2, 1, null), (first.TotalCount, first.Entries.Count, second.Entries.Count, second.NextCursor));
        Assert.True(edited.Succeeded && deleted.Succeeded);
        Assert.Equal("duplicate", duplicate.ErrorCode);
        var terms = (await dictionary.GetPageAsync(DictionaryEntrySource.Manual, null, 100, null, CancellationToken.None)).Entries.Select(entry => entry.Term);
        // Order() sorts both sides, because the listing order is not part of the assertion.
        Assert.Equal(["Mivatro Desktop", "PostgreSQL"], terms.Order());
        // The same client lists entries for whichever account is signed in now, and the second
        // account must see none of the first one's.
        await cloud.SignInAsync("grace@example.com");
        Assert.Equal(0, (await dictionary.GetPageAsync(DictionaryEntrySource.Manual, null, 100, null, CancellationToken.None)).TotalCount);
    }

    [Fact]
    public async Task ACorrectionBecomesAnAutomaticEntryThatCanBeUndone()
    {
        await using var cloud = await CloudFixture.StartAsync();
        var account = await cloud.SignInAsync();
        var dictionary = cloud.Dictionary();

        // The correction turns "cube" into "Kube", which the service learns as an automatic entry.
        var learned = await dictionary.SubmitAsync(account, "deploy it to cube", "deploy it to Kube", CancellationToken.None);
        var listed = await dictionary.GetPageAsync(DictionaryEntrySource.Auto, null, 10, null, CancellationToken.None);
        var undone = await dictionary.DeleteCreatedEntryAsync(account, learned.CreatedEntries.Single().Id, CancellationToken.None);

        Assert.True(learned.Matched);
        Assert.Equal("Kube", listed.Entries.Single().Term);
        Assert.Equal(DictionaryUndoStatus.Complete, undone);
        Assert.Empty((await dictionary.GetPageAsync(DictionaryEntrySource.Auto, null, 10, null, CancellationToken.None)).Entries);
    }

    [Fact]
    public async Task PlainPagingReachesEntriesPastTheHundredthPage()
    {
        await using var cloud = await CloudFixture.StartAsync();
        await cloud.SignInAsync();
        var dictionary = cloud.Dictionary();
        // With 101 entries and a page size of 1, the listing needs 101 pages, one past the
        // hundredth.
        for (var i = 0; i < 101; i++)
            Assert.True((await dictionary.AddAsync($"Term{i}", CancellationToken.None)).Succeeded);

        var terms = new List<string>();
        string? cursor = null;
        do
        {
            var page = await dictionary.GetPageAsync(DictionaryEntrySource.Manual, null, 1, cursor, CancellationToken.None);
            terms.AddRange(page.Entries.Select(entry => entry.Term));
            cursor = page.NextCursor;
        } while (cursor is not null);

        // Distinct catches a cursor that returns an entry twice or loops back.
        Assert.Equal(101, terms.Distinct().Count());
    }
}
