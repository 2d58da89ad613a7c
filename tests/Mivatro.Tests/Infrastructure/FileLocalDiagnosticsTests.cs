using Mivatro.Application;
using Mivatro.Infrastructure;

namespace Mivatro.Tests.Infrastructure;

/// <summary>The local diagnostics file written by FileLocalDiagnostics and read back by LocalDiagnosticQuery.</summary>
public sealed class FileLocalDiagnosticsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("mivatro-diagnostics-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task FinishedOperationIsWrittenAndFoundByFeatureAndArchived()
    {
        // Every operation in this test goes through this one writer, so a single flush covers
        // both.
        await using var logs = new FileLocalDiagnostics(new LocalDiagnosticOptions { DirectoryPath = _directory, AppVersion = "1.2.3", FlushBudget = TimeSpan.FromSeconds(20) });
        Guid saved, failed;
        using (var operation = new LocalDiagnosticOperation(logs, DiagnosticFeature.History, DiagnosticStage.Write, action: DiagnosticAction.Create))
        {
            saved = operation.Context.OperationId;
            operation.Finish(DiagnosticKind.Completed);
        }
        using (var operation = new LocalDiagnosticOperation(logs, DiagnosticFeature.Dictionary, DiagnosticStage.Write))
        {
            failed = operation.Context.OperationId;
            // A TimeoutException is recorded with the TimedOut result, and that is what the second
            // query filters on.
            operation.Fail(new TimeoutException());
        }
        // The query reads the files on disk, so everything has to be flushed first.
        Assert.True(await logs.FlushAsync());

        var history = LocalDiagnosticQuery.Read(_directory, new DiagnosticQuery(Feature: DiagnosticFeature.History), logs.Health);
        var report = Assert.Single(history.Operations);
        Assert.Equal((saved, DiagnosticFeature.History), (report.OperationId, report.Feature));
        var timedOut = LocalDiagnosticQuery.Read(_directory, new DiagnosticQuery(Result: DiagnosticKind.TimedOut), logs.Health);
        Assert.Equal(failed, Assert.Single(timedOut.Operations).OperationId);

        var archive = Path.Combine(_directory, "export.zip");
        LocalDiagnosticArchive.Write(archive, history, new DiagnosticQuery(Feature: DiagnosticFeature.History));
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        // Order() makes the check independent of the order of entries in the zip.
        Assert.Equal(["manifest.json", "records.jsonl"], zip.Entries.Select(entry => entry.FullName).Order());
    }

    [Fact]
    public async Task AnUnreadableOldHealthFileLeavesTheWriterOnItsPart()
    {
        var other = Guid.NewGuid();
        // Files of another session: an empty diagnostic file dated 30 days ago and a health file
        // holding only "{".
        var old = Path.Combine(_directory, $"diagnostic-{other:N}-000001.jsonl");
        File.WriteAllText(old, "");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-30));
        File.WriteAllText(Path.Combine(_directory, $"health-{other:N}.json"), "{");
        await using var logs = new FileLocalDiagnostics(new LocalDiagnosticOptions { DirectoryPath = _directory, AppVersion = "1.2.3", FlushBudget = TimeSpan.FromSeconds(20) });

        foreach (var feature in new[] { DiagnosticFeature.History, DiagnosticFeature.Dictionary })
        {
            using (var operation = new LocalDiagnosticOperation(logs, feature, DiagnosticStage.Write))
                operation.Finish(DiagnosticKind.Completed);
            // Flushing after each operation checks that both writes go to the same file.
            Assert.True(await logs.FlushAsync());
        }

        // The other session's unreadable health file must neither mark a write failure nor pull
        // its files into this session.
        Assert.False(logs.Health.WriteFailed);
        Assert.Single(Directory.GetFiles(_directory, $"diagnostic-{logs.SessionId:N}-*.jsonl"));
    }
}
