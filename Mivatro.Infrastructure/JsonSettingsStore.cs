using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mivatro.Application;

namespace Mivatro.Infrastructure;

/// <summary>
/// The device settings file: one JSON document shared by every section store. Writes go to a
/// temporary file that replaces the document; a damaged file is set aside and replaced.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private const int CurrentDocumentSchemaVersion = 1;
    private const string SchemaVersionPropertyName = "schema_version";

    private readonly string _path;
    /// <summary>
    /// All sections share one document, so a single gate serialises every load and every update.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first load; after that the in-memory document is used and the file is not
    /// read again.
    /// </summary>
    private JsonObject? _document;
    /// <summary>
    /// Counts commits made by this instance, starting at 0; it is not stored in the file.
    /// </summary>
    private long _revision;
    private SettingsLoadResult _loadResult = SettingsLoadResult.Loaded();

    public JsonSettingsStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivatro", "settings.json"))
    {
    }

    public JsonSettingsStore(string settingsFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsFilePath);
        // Resolved once, so the .tmp and .damaged- files always sit beside the same settings file.
        _path = Path.GetFullPath(settingsFilePath);
    }

    public async Task<SettingsDocumentSnapshot> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The mutation runs on a copy; the file is written only when the copy differs. The mutation
    /// returns true when what it wrote repairs damaged content of its section.
    /// </summary>
    public async Task<SettingsWriteResult> UpdateAsync(
        long? expectedDocumentRevision,
        SettingsSection section,
        Func<JsonObject, bool> mutate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var snapshot = await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // A document written by a newer schema is never overwritten.
            if (_loadResult.Kind == SettingsLoadResultKind.UnsupportedDocumentSchema)
                return SettingsWriteResult.UnsupportedDocumentSchema(snapshot);
            // A null expectation skips the check; expecting 3 while the revision is 4 returns
            // StaleRevision with nothing written.
            if (expectedDocumentRevision is not null && expectedDocumentRevision != _revision)
                return SettingsWriteResult.StaleRevision(snapshot);
            // The mutation works on a copy, so a failed write leaves the in-memory document
            // unchanged.
            var candidate = snapshot.CreateDocumentCopy();
            var repair = mutate(candidate);
            // An unchanged document is reported as committed without touching the disk or the
            // revision, even when the mutation claimed a repair.
            if (JsonNode.DeepEquals(candidate, _document))
                return SettingsWriteResult.Committed(false, snapshot);
            var failure = await WriteDocumentAsync(candidate, cancellationToken).ConfigureAwait(false);
            if (failure is { } code)
            {
                // A repair that could not be written leaves its section marked RepairPending with
                // the failure code.
                if (repair) _loadResult = SettingsLoadResult.RepairPending(section, code);
                return SettingsWriteResult.Failed(code, Snapshot());
            }
            _document = candidate;
            _revision++;
            if (repair)
                _loadResult = SettingsLoadResult.SectionRecovered(section);
            else if (_loadResult.Kind == SettingsLoadResultKind.RepairPending && _loadResult.Section == section)
                _loadResult = SettingsLoadResult.Loaded();
            return SettingsWriteResult.Committed(true, Snapshot());
        }
        finally { _gate.Release(); }
    }

    private SettingsDocumentSnapshot Snapshot() => new(_document!, _revision, _loadResult);

    /// <summary>
    /// A missing file is an empty document. Unreadable JSON is moved aside and the document starts
    /// empty; when it cannot be moved aside the empty document waits for a repair.
    /// </summary>
    private async Task<SettingsDocumentSnapshot> EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_document is not null) return Snapshot();
        string? text = null;
        try
        {
            // Only a missing file or directory means an empty document; other read errors reach
            // the caller and the next call tries to load again.
            text = await File.ReadAllTextAsync(_path, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
        }
        if (text is null)
        {
            _document = new JsonObject();
            return Snapshot();
        }
        try
        {
            // Valid JSON that is not an object is handled like unreadable JSON.
            _document = JsonNode.Parse(text) as JsonObject ?? throw new JsonException("The settings document is not an object.");
            // Only a larger version blocks writes; a missing or non-numeric schema_version is
            // accepted and the first write adds the current one.
            if (_document[SchemaVersionPropertyName] is JsonValue version
                && version.TryGetValue<long>(out var schemaVersion)
                && schemaVersion > CurrentDocumentSchemaVersion)
                _loadResult = SettingsLoadResult.UnsupportedDocumentSchema();
            return Snapshot();
        }
        catch (JsonException)
        {
            _document = new JsonObject();
        }
        try
        {
            // The millisecond timestamp keeps earlier damaged copies apart; overwrite matters only
            // when two land in the same millisecond.
            File.Move(_path, _path + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), overwrite: true);
            _loadResult = SettingsLoadResult.DocumentRecovered();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The damaged file stays in place and the empty document stays in memory; the next
            // successful write replaces the damaged file.
            _loadResult = SettingsLoadResult.RepairPending(SettingsSection.Document, SettingsWriteFailureCode.BackupFailed);
        }
        return Snapshot();
    }

    private async Task<SettingsWriteFailureCode?> WriteDocumentAsync(JsonObject document, CancellationToken cancellationToken)
    {
        // An existing schema version is kept; the value is added to the candidate, so it is also
        // in memory after the commit.
        document[SchemaVersionPropertyName] ??= CurrentDocumentSchemaVersion;
        byte[] bytes;
        try { bytes = JsonSerializer.SerializeToUtf8Bytes(document, new JsonSerializerOptions { WriteIndented = true }); }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            return SettingsWriteFailureCode.SerializationFailed;
        }
        // One fixed temporary name; the gate keeps two writes in this instance from using it at
        // once.
        var temporary = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await using var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            // The data reaches the disk before the rename, so the replaced file does not point at
            // content still held in cache.
            try { stream.Flush(flushToDisk: true); }
            catch (IOException) { return SettingsWriteFailureCode.FlushFailed; }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SettingsWriteFailureCode.TemporaryWriteFailed;
        }
        // The document is replaced by a move rather than rewritten in place; when the move fails,
        // the temporary file stays behind and the old document is untouched.
        try { File.Move(temporary, _path, overwrite: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return SettingsWriteFailureCode.AtomicReplaceFailed;
        }
        return null;
    }
}
