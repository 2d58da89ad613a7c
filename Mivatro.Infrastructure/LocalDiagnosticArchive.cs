using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mivatro.Infrastructure;

/// <summary>
/// The exported diagnostics archive: a zip holding records.jsonl (one record per line) and
/// manifest.json, whose RecordsSha256 covers the records file.
/// </summary>
public static class LocalDiagnosticArchive
{
    public const int ContractVersion = 1;

    /// <summary>A health file is used only when its identities, counters and version fit this schema.</summary>
    public static bool IsSafeHealth(LocalDiagnosticHealth health) =>
        health.SchemaVersion is >= 1 and <= LocalDiagnosticRecord.CurrentSchema
        && health.InstanceId != Guid.Empty && health.SessionId != Guid.Empty
        && health.Accepted >= 0 && health.Flushed >= 0 && health.Flushed <= health.Accepted && health.Dropped >= 0
        && health.RetainedFrom >= 1 && health.PeakQueueCount >= 0 && health.PeakQueueBytes >= 0
        && health.AppVersion is { Length: > 0 and <= 64 };

    public static void Write(string destination, DiagnosticQueryResult result, DiagnosticQuery query)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(result);
        // Records from every operation are merged and ordered by timestamp, with Sequence breaking
        // ties.
        var records = result.Operations.SelectMany(operation => operation.Records)
            .OrderBy(record => record.Timestamp).ThenBy(record => record.Sequence).ToArray();
        var lines = new StringBuilder();
        // A literal '\n' gives the same bytes on every platform, which the manifest hash depends
        // on.
        foreach (var record in records) lines.Append(JsonSerializer.Serialize(record)).Append('\n');
        var recordBytes = Encoding.UTF8.GetBytes(lines.ToString());
        // The hash covers exactly the bytes written to records.jsonl; missing SessionIssues are
        // written as an empty map.
        var manifest = new DiagnosticArchiveManifest(result.ContractVersion, DateTimeOffset.UtcNow, query,
            Convert.ToHexStringLower(SHA256.HashData(recordBytes)), records.Length, result.Issues, result.Health,
            result.SessionIssues ?? new Dictionary<Guid, string[]>());
        // The zip is built under .tmp, so the destination only appears once complete; a failure
        // leaves the destination as it was.
        var temporary = destination + ".tmp";
        using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
        {
            using (var stream = archive.CreateEntry("records.jsonl").Open()) stream.Write(recordBytes);
            using (var stream = archive.CreateEntry("manifest.json").Open())
                JsonSerializer.Serialize(stream, manifest, new JsonSerializerOptions { WriteIndented = true });
        }
        // An earlier export at the same path is replaced.
        File.Move(temporary, destination, overwrite: true);
    }
}
